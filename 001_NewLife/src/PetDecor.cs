/*
 * Adds extra furniture to the game's Decoration menu by copying one existing furniture preset for
 * each entry of Items and registering the copies in the game's own lookups. TryRegister does all
 * of this in one pass, once Toolbox's furniture list has content. It ranks the game's presets to
 * pick a template, then builds each model under a hidden holder. It copies the template and its
 * first furniture class, gives both their own identity through MakeOwnIdentity, and resets
 * placement and content fields. It then adds the copy to the furniture list and, through the
 * reflection helpers AddAllKeys, AddToEveryList and AddToDictionary, to the room-type,
 * design-style and mesh lookups. The name-keyed table filled during that pass backs
 * IsPetFurniture, IsModFurniture and ModelOf, so they answer no or empty until registration has
 * run, while Info reports how the pass ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace NewLife
{
    /// <summary>
    /// New furniture for the game's own Decoration menu. A game furniture preset
    /// is copied, and the copy gets its own name, price, furniture class, identity
    /// and 3D model. It then joins the game's furniture list and the game's lookups
    /// by room type, design style and mesh. Pieces whose name is already in the
    /// game's list are reused instead of copied again.
    /// </summary>
    internal static class PetDecor
    {
        /// <summary>One piece of furniture. Wall pieces are pushed towards the
        /// wall after their model is built.</summary>
        internal sealed class Item
        {
            /// <summary>
            /// Model is the basename handed to PetModels for the mesh, icon, scale and model data.
            /// Name is the preset name, the text matched against the game's list and the key in
            /// _byName. Kind is "pet" unless set, and only "pet" makes IsPetFurniture answer yes.
            /// </summary>
            public string Model, Name, Kind = "pet";
            /// <summary>
            /// Passed to PetModels.Build and PetModels.ScaleFor, so it sets how large the built
            /// model is and, for wall pieces, how far PushToWall moves it.
            /// </summary>
            public float Size;
            /// <summary>
            /// Written to the copied preset's cost.
            /// </summary>
            public int Cost;
            /// <summary>
            /// Wall makes TryRegister call PushToWall on the built model before the preset is
            /// copied.
            /// </summary>
            public bool Wall, Glow, TallWall;
            public float GlowRange = 5f;       // reach of the copied point light
        }

        /// <summary>
        /// TryRegister walks this array front to back, so Presets follows this order. Names should
        /// be distinct, because a later entry with the same Name overwrites the earlier one in
        /// _byName.
        /// </summary>
        internal static readonly Item[] Items =
        {
            new Item { Model = "pet_bed",         Name = "Pet Bed",          Size = 0.6f,  Cost = 120 },
            new Item { Model = "food_bowl",       Name = "Pet Food Bowl",    Size = 0.2f,  Cost = 25 },
            new Item { Model = "water_bottle",    Name = "Pet Water Bottle", Size = 0.18f, Cost = 20 },
            new Item { Model = "toys",            Name = "Pet Toys",         Size = 0.22f, Cost = 15 },
            new Item { Model = "scratching_post", Name = "Scratching Post",  Size = 0.55f, Cost = 80 },
            new Item { Model = "cat_tower",       Name = "Cat Tower",        Size = 1.3f,  Cost = 350 },
            new Item { Model = "dog_house",       Name = "Dog House",        Size = 1.0f,  Cost = 300 },
            new Item { Model = "rabbit_hutch",    Name = "Rabbit Hutch",     Size = 2.0f,  Cost = 280 },
            new Item { Model = "hamster_cage",    Name = "Hamster Cage",     Size = 1.0f,  Cost = 150 },
            new Item { Model = "guinea_pig_cage", Name = "Guinea Pig Cage",  Size = 1.4f,  Cost = 180 },
            new Item { Model = "ferret_cage",     Name = "Ferret Cage",      Size = 1.6f,  Cost = 260 },
            new Item { Model = "budgie_cage",     Name = "Budgie Cage",      Size = 1.0f,  Cost = 140 },
            new Item { Model = "parrot_cage",     Name = "Parrot Cage",      Size = 1.8f,  Cost = 320 },
            new Item { Model = "goldfish_tank",   Name = "Goldfish Tank",    Size = 1.0f,  Cost = 200 },
            new Item { Model = "turtle_tank",     Name = "Turtle Tank",      Size = 1.4f,  Cost = 260 },
            new Item { Model = "lizard_terrarium", Name = "Lizard Terrarium", Size = 1.4f,  Cost = 300 },
            new Item { Model = "snake_enclosure",  Name = "Snake Enclosure",  Size = 1.8f,  Cost = 340 },
            new Item { Model = "aquarium",         Name = "Aquarium",         Size = 1.8f,  Cost = 380 },
            // Fishing
            new Item { Model = "rod_rack",        Name = "Fishing Rod Rack", Size = 1.6f,  Cost = 260, Kind = "fishing", Wall = true },
            new Item { Model = "tackle_box",      Name = "Tackle Box",       Size = 0.45f, Cost = 60,  Kind = "fishing" },
            new Item { Model = "bait_fridge",     Name = "Bait Fridge",      Size = 1.0f,  Cost = 420, Kind = "fishing" },
            new Item { Model = "lure_stand",      Name = "Lure Stand",       Size = 1.6f,  Cost = 180, Kind = "fishing" },
            new Item { Model = "landing_net",     Name = "Landing Net",      Size = 1.5f,  Cost = 70,  Kind = "fishing" },
            new Item { Model = "fish_trophy",     Name = "Fish Trophy",      Size = 0.8f,  Cost = 150, Kind = "fishing" },
            new Item { Model = "rowing_boat",     Name = "Rowing Boat",      Size = 2.6f,  Cost = 900,  Kind = "fishing" },
            new Item { Model = "waders_rack",     Name = "Waders Rack",      Size = 1.7f,  Cost = 140, Kind = "fishing" },
            new Item { Model = "bait_bucket",     Name = "Bait Bucket",      Size = 0.4f,  Cost = 30,  Kind = "fishing" },
            // fishing shop fittings and display pieces
            new Item { Model = "tackle_wall",     Name = "Tackle Wall",      Size = 2.2f,  Cost = 480, Kind = "fishing", Wall = true },
            new Item { Model = "reel_wall",       Name = "Reel Shelf",       Size = 2.5f,  Cost = 520, Kind = "fishing", Wall = true },
            new Item { Model = "rod_stand",       Name = "Rod Stand",        Size = 2.1f,  Cost = 300, Kind = "fishing" },
            new Item { Model = "float_bin",       Name = "Float Display",    Size = 1.6f,  Cost = 340, Kind = "fishing" },
            new Item { Model = "tackle_gondola",  Name = "Tackle Aisle",     Size = 1.7f,  Cost = 560, Kind = "fishing" },
            new Item { Model = "marlin",          Name = "Leaping Marlin",   Size = 2.4f,  Cost = 900, Kind = "fishing" },
            new Item { Model = "apparel_rack",    Name = "Fishing Shirts Rack", Size = 1.55f, Cost = 280, Kind = "fishing" },
            new Item { Model = "fish_tank_wall",  Name = "Fish Tank Wall",   Size = 2.3f, Cost = 950, Wall = true },
            new Item { Model = "terrarium_wall",  Name = "Terrarium Wall",   Size = 2.25f, Cost = 900, Wall = true },
            new Item { Model = "leash_wall",      Name = "Leash Wall",       Size = 2.1f,  Cost = 420, Wall = true },
            new Item { Model = "food_shelf",      Name = "Pet Food Shelf",   Size = 2.05f, Cost = 380, Wall = true },
            new Item { Model = "food_gondola",    Name = "Pet Food Aisle",   Size = 1.7f, Cost = 460 },
            new Item { Model = "bed_display",     Name = "Pet Bed Display",  Size = 1.4f, Cost = 260 },
            new Item { Model = "toy_stand",       Name = "Pet Toy Stand",    Size = 1.8f, Cost = 160 },
            new Item { Model = "treat_table",     Name = "Treat Baskets",    Size = 1.6f, Cost = 220 },
            new Item { Model = "habitat_wall",    Name = "Small Animal Habitat", Size = 2.2f, Cost = 1100, Wall = true },
            new Item { Model = "bird_aviary",     Name = "Bird Aviary",      Size = 2.2f, Cost = 1000, Wall = true },
            new Item { Model = "guinea_run",      Name = "Guinea Pig Run",   Size = 1.7f, Cost = 700 },
            // Vet
            new Item { Model = "exam_table",      Name = "Exam Table",       Size = 1.2f,  Cost = 340, Kind = "vet" },
            new Item { Model = "vet_scale",       Name = "Animal Scale",     Size = 1.0f,  Cost = 160, Kind = "vet" },
            new Item { Model = "pet_carrier",     Name = "Pet Carrier",      Size = 0.6f,  Cost = 45,  Kind = "vet" },
            new Item { Model = "medicine_cabinet", Name = "Medicine Cabinet", Size = 1.8f,  Cost = 280, Kind = "vet" },
            // Gym
            new Item { Model = "treadmill",       Name = "Treadmill",        Size = 1.9f,  Cost = 650, Kind = "gym" },
            new Item { Model = "weight_bench",    Name = "Weight Bench",     Size = 1.8f,  Cost = 420, Kind = "gym" },
            new Item { Model = "dumbbell_rack",   Name = "Dumbbell Rack",    Size = 2.0f,  Cost = 300, Kind = "gym", Wall = true },
            new Item { Model = "punching_bag",    Name = "Punching Bag",     Size = 2.1f,  Cost = 220, Kind = "gym" },
            new Item { Model = "exercise_bike",   Name = "Exercise Bike",    Size = 1.25f, Cost = 380, Kind = "gym" },
            new Item { Model = "yoga_mat",        Name = "Yoga Mat",         Size = 1.8f,  Cost = 35,  Kind = "gym" },
            new Item { Model = "weight_station",  Name = "Weight Station",  Size = 2.2f,  Cost = 900, Kind = "gym" },
            new Item { Model = "leg_press",       Name = "Leg Press",        Size = 2.0f,  Cost = 850, Kind = "gym" },
            new Item { Model = "cross_trainer",   Name = "Cross Trainer",    Size = 1.75f, Cost = 700, Kind = "gym" },
            new Item { Model = "gym_lockers",     Name = "Gym Lockers",      Size = 2.1f,  Cost = 400, Kind = "gymdecor", Wall = true },
            new Item { Model = "turf_track",      Name = "Turf Track",       Size = 1.8f,  Cost = 150, Kind = "gym" },
            new Item { Model = "gym_tree",        Name = "Potted Tree",      Size = 2.0f,  Cost = 180, Kind = "gymdecor" },
            // Music section under Decoration: instrument stage, signs, lights
            new Item { Model = "stage_drums",     Name = "Stage: Drums",      Size = 2.6f, Cost = 1400, Kind = "music", Wall = true },
            new Item { Model = "stage_keys",      Name = "Stage: Piano",      Size = 2.6f, Cost = 1600, Kind = "music", Wall = true },
            new Item { Model = "stage_bass",      Name = "Stage: Double Bass", Size = 2.6f, Cost = 1200, Kind = "music", Wall = true },
            new Item { Model = "neon_sign",       Name = "Neon Sign",          Size = 1.4f, Cost = 260,  Kind = "music", Wall = true },
            new Item { Model = "vet_reception",   Name = "Vet Reception",      Size = 2.2f, Cost = 1200, Kind = "vet", Wall = true },
            new Item { Model = "waiting_bench",   Name = "Waiting Bench",      Size = 1.8f, Cost = 380,  Kind = "vet", Wall = true },
            new Item { Model = "vet_cabinets",    Name = "Clinic Cupboards",   Size = 2.1f, Cost = 700,  Kind = "vet", Wall = true },
            new Item { Model = "kennel_wall",     Name = "Kennels",            Size = 1.8f, Cost = 900,  Kind = "vet", Wall = true },
            new Item { Model = "surgery_table",   Name = "Surgery Table",      Size = 2.25f, Cost = 1500, Kind = "vet" },
            new Item { Model = "string_lights",   Name = "String Lights",      Size = 2.6f, Cost = 220, Kind = "music", Wall = true, Glow = true },
            new Item { Model = "patio_heater",    Name = "Patio Heater",       Size = 2.1f, Cost = 300, Kind = "music", Glow = true },
            new Item { Model = "rooftop_sofa",    Name = "Terrace Sofa",       Size = 1.8f, Cost = 900, Kind = "music", Glow = true },
            new Item { Model = "wall_lantern",    Name = "Wall Lantern",       Size = 2.24f, Cost = 120, Kind = "music", Wall = true, Glow = true, GlowRange = 6f, TallWall = true },
            new Item { Model = "corner_flood",    Name = "Floodlight",         Size = 3.0f, Cost = 350, Kind = "music", Glow = true, GlowRange = 10f },
            new Item { Model = "high_table",      Name = "High Table",         Size = 1.2f, Cost = 260, Kind = "music", Glow = true },
            new Item { Model = "planter_box",     Name = "Planter Box",        Size = 1.7f, Cost = 240, Kind = "music", Wall = true, Glow = true },
            new Item { Model = "bar_counter",     Name = "Bar Counter",        Size = 2.4f, Cost = 1300, Kind = "music", Wall = true },
            new Item { Model = "lounge_table",    Name = "Lounge Table",       Size = 1.35f, Cost = 240, Kind = "music" },
            new Item { Model = "drum_kit",        Name = "Drum Kit",           Size = 1.4f, Cost = 700, Kind = "music" },
            new Item { Model = "guitar_stand",    Name = "Electric Guitar",    Size = 1.1f, Cost = 450, Kind = "music" },
            new Item { Model = "amp",             Name = "Guitar Amp",         Size = 0.7f, Cost = 260, Kind = "music" },
            new Item { Model = "mic_stand",       Name = "Microphone Stand",   Size = 1.7f, Cost = 120, Kind = "music" },
            new Item { Model = "stage_light",     Name = "Stage Lights",       Size = 2.0f, Cost = 240, Kind = "music" },
            // Church section under Decoration: carved furniture, stained glass, organ
            new Item { Model = "church_pew",      Name = "Church Pew",         Size = 1.75f, Cost = 450,  Kind = "church" },
            new Item { Model = "church_altar",    Name = "Altar",              Size = 3.0f,  Cost = 1800, Kind = "church", Wall = true, Glow = true, GlowRange = 3f },
            new Item { Model = "church_pulpit",   Name = "Pulpit",             Size = 1.7f,  Cost = 900,  Kind = "church" },
            new Item { Model = "church_lectern",  Name = "Lectern",            Size = 1.3f,  Cost = 300,  Kind = "church" },
            new Item { Model = "church_organ",    Name = "Church Organ",       Size = 2.7f,  Cost = 4000, Kind = "church", Wall = true },
            new Item { Model = "stained_glass",   Name = "Stained Glass Window", Size = 3.0f, Cost = 1200, Kind = "church", Wall = true, TallWall = true, Glow = true, GlowRange = 4f },
            new Item { Model = "candle_stand",    Name = "Candle Stand",       Size = 1.15f, Cost = 200,  Kind = "church", Glow = true, GlowRange = 3f },
            new Item { Model = "baptismal_font",  Name = "Baptismal Font",     Size = 1.05f, Cost = 700,  Kind = "church" },
            new Item { Model = "confessional",    Name = "Confessional",       Size = 2.9f,  Cost = 1600, Kind = "church", Wall = true },
            new Item { Model = "hymn_board",      Name = "Hymn Board",         Size = 2.32f,  Cost = 150,  Kind = "church", Wall = true, TallWall = true },
            // Clothes section under Decoration: stands and fittings
            new Item { Model = "clothes_rack",    Name = "Clothes Rack",       Size = 1.55f, Cost = 300,  Kind = "clothes" },
            new Item { Model = "clothing_wall",   Name = "Clothing Wall",      Size = 2.4f,  Cost = 800,  Kind = "clothes", Wall = true },
            new Item { Model = "folding_table",   Name = "Folding Table",      Size = 1.4f,  Cost = 350,  Kind = "clothes" },
            new Item { Model = "mannequin",       Name = "Mannequin",          Size = 1.76f, Cost = 250,  Kind = "clothes" },
            new Item { Model = "shoe_shelf",      Name = "Shoe Shelf",         Size = 2.0f,  Cost = 600,  Kind = "clothes", Wall = true },
            new Item { Model = "changing_booth",  Name = "Changing Booth",     Size = 2.4f,  Cost = 900,  Kind = "clothes", Wall = true },
            new Item { Model = "long_mirror",     Name = "Long Mirror",        Size = 2.0f,  Cost = 220,  Kind = "clothes", Wall = true },
            new Item { Model = "hat_stand",       Name = "Hat Stand",          Size = 1.8f,  Cost = 150,  Kind = "clothes" },
            // Office section under Decoration
            new Item { Model = "detective_desk",  Name = "Detective Desk",     Size = 1.6f,  Cost = 900,  Kind = "office", Glow = true, GlowRange = 2f },
            new Item { Model = "evidence_board",  Name = "Evidence Board",     Size = 2.14f,  Cost = 250,  Kind = "office", Wall = true },
            new Item { Model = "filing_cabinet",  Name = "Filing Cabinet",     Size = 1.39f,  Cost = 300,  Kind = "office", Wall = true },
            new Item { Model = "office_bookshelf", Name = "Office Bookshelf",  Size = 2.0f,  Cost = 400,  Kind = "office", Wall = true },
            new Item { Model = "office_safe",     Name = "Office Safe",        Size = 0.88f, Cost = 1200, Kind = "office" },
            new Item { Model = "water_cooler",    Name = "Water Cooler",       Size = 1.32f, Cost = 180,  Kind = "office" },
            new Item { Model = "whiskey_cart",    Name = "Whiskey Cart",       Size = 0.92f, Cost = 350,  Kind = "office" },

        };

        /// <summary>
        /// Filled only by TryRegister, with every item that was copied or reused, so it stays empty
        /// until the game's furniture list is ready. Ordinal comparison makes every match exact and
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Item> _byName =
            new Dictionary<string, Item>(StringComparer.Ordinal);

        /// <summary>
        /// The game-side preset for each item TryRegister handled, in Items order: new copies, and
        /// for reused names the first game preset carrying that name.
        /// </summary>
        internal static readonly List<FurniturePreset> Presets = new List<FurniturePreset>();
        /// <summary>
        /// One copied furniture class per new copy whose class copy succeeded; reused game presets
        /// add nothing here.
        /// </summary>
        internal static readonly List<FurnitureClass> OwnClasses = new List<FurnitureClass>();

        /// <summary>
        /// Set before any work is done, so a registration that throws partway through is not
        /// attempted a second time.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Parent of all built model prototypes. It is inactive so the prototypes stay out of play,
        /// and it survives scene loads because the presets keep pointing at them.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Status text shown through Info; TryRegister replaces it with a count, a reason for
        /// stopping or an error message.
        /// </summary>
        private static string _info = "not added yet (waits for the game's furniture list)";
        /// <summary>
        /// Filled once, by the first MakeOwnIdentity call, with the identity properties of the base
        /// type and the original's values.
        /// </summary>
        internal static string IdInfo = "";
        /// <summary>
        /// Holds the MakeOwnIdentity result for the preset of the last item copied, since each copy
        /// overwrites it.
        /// </summary>
        internal static string IdChanged = "";
        /// <summary>
        /// Builds a multi-line status text. The Decor page line appears only when
        /// PetDecorPageLog.Last is non-empty, and the last line lists the counts and names kept by
        /// PetDecorEntryLog.
        /// </summary>
        internal static string Info => "  Decor: " + _info + "\n  " + IdInfo
            + "\n  identity of 'Pet Food Bowl' etc. made its own: " + IdChanged + "\n"
            + (PetDecorPageLog.Last.Length > 0 ? "  Decor page: " + PetDecorPageLog.Last + "\n" : "")
            + $"  Decor entries last shown: {PetDecorEntryLog.Shown}" +
              $" ({PetDecorEntryLog.ShownPets} pet items): {string.Join(", ", PetDecorEntryLog.Seen)}\n";

        /// <summary>Whether a preset name is one of the pet items (the game's
        /// own FurniturePresets are not ours and answer no).</summary>
        internal static bool IsPetFurniture(string presetName)
        {
            // Looks only in _byName, so before TryRegister runs this is false for every name.
            // Items of other kinds, such as fishing, gym or vet, answer false too.
            return presetName != null && _byName.TryGetValue(presetName, out Item item)
                   && item.Kind == "pet";
        }

        /// <summary>Whether a preset name is one of this mod's furniture.</summary>
        internal static bool IsModFurniture(string presetName)
            => presetName != null && _byName.ContainsKey(presetName);

        /// <summary>
        /// Uses _byName once registration has run. Otherwise it falls back to a linear search of
        /// Items, so it also works before TryRegister. A null or unknown name gives null, because
        /// every Item has a Name.
        /// </summary>
        internal static Item ItemOf(string presetName)
        {
            return presetName != null && _byName.TryGetValue(presetName, out Item item)
                ? item
                : Items.FirstOrDefault(i => i.Name == presetName);
        }

        /// <summary>Player-facing, translated name; any other name is returned
        /// as it is.</summary>
        internal static string DisplayName(string presetName) => presetName switch
        {
            "Pet Bed" => Lang.T("Pet Bed"),
            "Pet Food Bowl" => Lang.T("Pet Food Bowl"),
            "Pet Water Bottle" => Lang.T("Pet Water Bottle"),
            "Pet Toys" => Lang.T("Pet Toys"),
            "Scratching Post" => Lang.T("Scratching Post"),
            "Cat Tower" => Lang.T("Cat Tower"),
            "Dog House" => Lang.T("Dog House"),
            "Rabbit Hutch" => Lang.T("Rabbit Hutch"),
            "Hamster Cage" => Lang.T("Hamster Cage"),
            "Guinea Pig Cage" => Lang.T("Guinea Pig Cage"),
            "Ferret Cage" => Lang.T("Ferret Cage"),
            "Budgie Cage" => Lang.T("Budgie Cage"),
            "Parrot Cage" => Lang.T("Parrot Cage"),
            "Goldfish Tank" => Lang.T("Goldfish Tank"),
            "Turtle Tank" => Lang.T("Turtle Tank"),
            "Lizard Terrarium" => Lang.T("Lizard Terrarium"),
            "Snake Enclosure" => Lang.T("Snake Enclosure"),
            "Aquarium" => Lang.T("Aquarium"),
            "Fishing Rod Rack" => Lang.T("Fishing Rod Rack"),
            "Tackle Box" => Lang.T("Tackle Box"),
            "Bait Fridge" => Lang.T("Bait Fridge"),
            "Lure Stand" => Lang.T("Lure Stand"),
            "Landing Net" => Lang.T("Landing Net"),
            "Fish Trophy" => Lang.T("Fish Trophy"),
            "Tackle Wall" => Lang.T("Tackle Wall"),
            "Reel Shelf" => Lang.T("Reel Shelf"),
            "Rod Stand" => Lang.T("Rod Stand"),
            "Float Display" => Lang.T("Float Display"),
            "Tackle Aisle" => Lang.T("Tackle Aisle"),
            "Leaping Marlin" => Lang.T("Leaping Marlin"),
            "Fishing Shirts Rack" => Lang.T("Fishing Shirts Rack"),
            "Fish Tank Wall" => Lang.T("Fish Tank Wall"),
            "Terrarium Wall" => Lang.T("Terrarium Wall"),
            "Leash Wall" => Lang.T("Leash Wall"),
            "Pet Food Shelf" => Lang.T("Pet Food Shelf"),
            "Small Animal Habitat" => Lang.T("Small Animal Habitat"),
            "Bird Aviary" => Lang.T("Bird Aviary"),
            "Guinea Pig Run" => Lang.T("Guinea Pig Run"),
            "Pet Food Aisle" => Lang.T("Pet Food Aisle"),
            "Pet Bed Display" => Lang.T("Pet Bed Display"),
            "Pet Toy Stand" => Lang.T("Pet Toy Stand"),
            "Treat Baskets" => Lang.T("Treat Baskets"),
            "Rowing Boat" => Lang.T("Rowing Boat"),
            "Waders Rack" => Lang.T("Waders Rack"),
            "Bait Bucket" => Lang.T("Bait Bucket"),
            "Exam Table" => Lang.T("Exam Table"),
            "Animal Scale" => Lang.T("Animal Scale"),
            "Pet Carrier" => Lang.T("Pet Carrier"),
            "Medicine Cabinet" => Lang.T("Medicine Cabinet"),
            "Treadmill" => Lang.T("Treadmill"),
            "Weight Bench" => Lang.T("Weight Bench"),
            "Dumbbell Rack" => Lang.T("Dumbbell Rack"),
            "Punching Bag" => Lang.T("Punching Bag"),
            "Exercise Bike" => Lang.T("Exercise Bike"),
            "Yoga Mat" => Lang.T("Yoga Mat"),
            "Weight Station" => Lang.T("Weight Station"),
            "Leg Press" => Lang.T("Leg Press"),
            "Cross Trainer" => Lang.T("Cross Trainer"),
            "Gym Lockers" => Lang.T("Gym Lockers"),
            "Turf Track" => Lang.T("Turf Track"),
            "Potted Tree" => Lang.T("Potted Tree"),
            "Stage: Drums" => Lang.T("Stage: Drums"),
            "Stage: Piano" => Lang.T("Stage: Piano"),
            "Stage: Double Bass" => Lang.T("Stage: Double Bass"),
            "Neon Sign" => Lang.T("Neon Sign"),
            "Vet Reception" => Lang.T("Vet Reception"),
            "Waiting Bench" => Lang.T("Waiting Bench"),
            "Clinic Cupboards" => Lang.T("Clinic Cupboards"),
            "Kennels" => Lang.T("Kennels"),
            "Surgery Table" => Lang.T("Surgery Table"),
            "String Lights" => Lang.T("String Lights"),
            "Patio Heater" => Lang.T("Patio Heater"),
            "Terrace Sofa" => Lang.T("Terrace Sofa"),
            "High Table" => Lang.T("High Table"),
            "Planter Box" => Lang.T("Planter Box"),
            "Wall Lantern" => Lang.T("Wall Lantern"),
            "Floodlight" => Lang.T("Floodlight"),
            "Bar Counter" => Lang.T("Bar Counter"),
            "Lounge Table" => Lang.T("Lounge Table"),
            "Drum Kit" => Lang.T("Drum Kit"),
            "Electric Guitar" => Lang.T("Electric Guitar"),
            "Guitar Amp" => Lang.T("Guitar Amp"),
            "Microphone Stand" => Lang.T("Microphone Stand"),
            "Stage Lights" => Lang.T("Stage Lights"),
            "Church Pew" => Lang.T("Church Pew"),
            "Altar" => Lang.T("Altar"),
            "Pulpit" => Lang.T("Pulpit"),
            "Lectern" => Lang.T("Lectern"),
            "Church Organ" => Lang.T("Church Organ"),
            "Stained Glass Window" => Lang.T("Stained Glass Window"),
            "Candle Stand" => Lang.T("Candle Stand"),
            "Baptismal Font" => Lang.T("Baptismal Font"),
            "Confessional" => Lang.T("Confessional"),
            "Hymn Board" => Lang.T("Hymn Board"),
            "Clothes Rack" => Lang.T("Clothes Rack"),
            "Clothing Wall" => Lang.T("Clothing Wall"),
            "Folding Table" => Lang.T("Folding Table"),
            "Mannequin" => Lang.T("Mannequin"),
            "Shoe Shelf" => Lang.T("Shoe Shelf"),
            "Changing Booth" => Lang.T("Changing Booth"),
            "Long Mirror" => Lang.T("Long Mirror"),
            "Hat Stand" => Lang.T("Hat Stand"),
            "Detective Desk" => Lang.T("Detective Desk"),
            "Evidence Board" => Lang.T("Evidence Board"),
            "Filing Cabinet" => Lang.T("Filing Cabinet"),
            "Office Bookshelf" => Lang.T("Office Bookshelf"),
            "Office Safe" => Lang.T("Office Safe"),
            "Water Cooler" => Lang.T("Water Cooler"),
            "Whiskey Cart" => Lang.T("Whiskey Cart"),
            _ => presetName ?? "",
        };

        /// <summary>Model basename of a copy's preset.</summary>
        internal static string ModelOf(string presetName)
            => presetName != null && _byName.TryGetValue(presetName, out var item) ? item.Model : "";

        /// <summary>Once the game's own furniture list is there. Names already
        /// in that list are reused instead of copied a second time.</summary>
        internal static void TryRegister()
        {
            // Only one pass is allowed; later calls return at once.
            if (_done) return;
            // Holds the game's Toolbox for the whole pass.
            Toolbox tb;
            // If the Toolbox cannot be read yet, return without setting _done so that a later call
            // can try again.
            try { tb = Toolbox.Instance; } catch { return; }
            // A missing or empty furniture list also returns with _done unset, so callers can call
            // this repeatedly until the game has loaded its presets.
            if (tb == null || tb.allFurniture == null || tb.allFurniture.Count == 0) return;
            // From here on the pass counts as done, whether it succeeds or fails.
            _done = true;
            try
            {
                // Template: a clean game piece that is purchasable and not locked away.
                FurniturePreset template = null;
                // Ranked by how freely it can be placed: no wall, ceiling or stair
                // piece, few placement rules, no limits, small footprint.
                int bestRank = int.MinValue;
                // Names of every game preset, taken before any copy is added, so reuse only
                // happens for names the game already had.
                var existingNames = new HashSet<string>();
                foreach (var counting in tb.allFurniture)
                {
                    // Null entries are neither counted nor ranked.
                    if (counting == null) continue;
                    // Each non-null preset is recorded here, including ones that cannot serve as a
                    // template.
                    existingNames.Add(counting.name);
                    // Template candidates must be purchasable, shown in the Decor menu, and have a
                    // prefab and at least one class.
                    if (!counting.purchasable || counting.disableFromDecorMenu
                        || counting.prefab == null || counting.classes == null
                        || counting.classes.Count == 0)
                        continue;
                    // Worked score: one class that is a wall piece with two wall rules and one
                    // node rule, limited per room, sized 0.5 by 0.5, gives -100 - 30 - 5 + 5 =
                    // -130. A Plants preset adds 3, giving -127.
                    int rank = 0;
                    foreach (var candidateClass in counting.classes)
                    {
                        // A null class is penalised as heavily as a wall or ceiling piece.
                        if (candidateClass == null) { rank -= 100; continue; }
                        // Any of these placement kinds costs 100 once per class, however many of
                        // them apply.
                        if (candidateClass.wallPiece || candidateClass.ceilingPiece
                            || candidateClass.windowPiece || candidateClass.requiresCeiling
                            || candidateClass.onlyOnStairwell) rank -= 100;
                        // Each wall or node rule costs 10; a missing list counts as zero.
                        rank -= 10 * ((candidateClass.wallRules?.Count ?? 0)
                            + (candidateClass.nodeRules?.Count ?? 0));
                        if (candidateClass.limitPerRoom || candidateClass.limitPerAddress)
                            rank -= 5;
                        // A small footprint means no more than 1 in both x and y.
                        if (candidateClass.objectSize.x <= 1f && candidateClass.objectSize.y <= 1f)
                            rank += 5;
                    }
                    // Plants and Artworks get a small bonus; the copies are later put in the
                    // Plants decor class themselves.
                    if (counting.decorClass == FurniturePreset.DecorClass.Plants
                        || counting.decorClass == FurniturePreset.DecorClass.Artworks)
                        rank += 3;
                    if (counting.integratedInteractables != null
                        && counting.integratedInteractables.Count > 0)
                        rank -= 2; // avoid pieces with integrated interactables
                    // Strict greater-than keeps the first preset among equal ranks, in list order.
                    if (rank > bestRank) { bestRank = rank; template = counting; }
                }
                // With no candidate nothing is added, and since _done is already set, this result
                // is final.
                if (template == null) { _info = "no game furniture to copy"; return; }
                // Kept so Source can report which game piece was copied.
                _source = template.name;

                _holder = new GameObject("NewLife pet furniture (prefabs)");
                // The holder is deactivated before any model is parented under it, so children
                // never start out active in the scene.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);

                // Counts new copies only; reused game presets are not included.
                int added = 0;
                // Model basenames for which PetModels.Build returned nothing, reported in _info.
                var missing = new List<string>();
                foreach (var it in Items)
                {
                    // A name the game already has is not copied. The item is put in _byName, and
                    // the first game preset with that name goes into Presets, so lookups and
                    // Presets treat it as one of these pieces.
                    if (existingNames.Contains(it.Name))
                    {
                        _byName[it.Name] = it;
                        foreach (var existing in tb.allFurniture)
                            if (existing != null && existing.name == it.Name)
                            { Presets.Add(existing); break; }
                        continue;
                    }
                    // A null result means there is no model for that basename; the item is then
                    // skipped and listed as missing.
                    var proto = PetModels.Build(it.Model, it.Size, _holder.transform, it.Name, true);
                    if (proto == null) { missing.Add(it.Model); continue; }
                    // The prototype takes the player-facing name.
                    proto.name = it.Name;
                    // Wall pieces are shifted before the preset copy is made or any mesh is
                    // registered.
                    if (it.Wall) PetDecor.PushToWall(proto, it);

                    // Copies the template asset, so the copy starts with all of the template's
                    // values; the lines below overwrite or clear the ones that must differ.
                    var preset = UnityEngine.Object.Instantiate(template);
                    preset.name = it.Name;
                    // Gives the copy its own name and id wherever it still shares them with the
                    // template; the returned text overwrites IdChanged each time.
                    IdChanged = MakeOwnIdentity(preset, template, it.Name);
                    // If anything in this block throws, only a log line is written and the preset
                    // keeps the classes list it got from the copy.
                    try
                    {
                        // its own class, not shared with the template
                        var cls = template.classes[0];
                        // Only the template's first class is copied. The new classes list holds
                        // just that one, so any further classes of the template are not carried
                        // over.
                        var copyCls = UnityEngine.Object.Instantiate(cls);
                        // Named after the model basename, which also seeds the id that
                        // MakeOwnIdentity derives for the class copy.
                        copyCls.name = "NewLife_" + it.Model;
                        MakeOwnIdentity(copyCls, cls, copyCls.name);
                        // Keeps Unity from unloading the class copy as an unused asset.
                        copyCls.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        // The game's field takes an Il2CppSystem list, so one is built rather than
                        // a System list.
                        var classes = new Il2CppSystem.Collections.Generic.List<FurnitureClass>();
                        classes.Add(copyCls);
                        preset.classes = classes;
                        OwnClasses.Add(copyCls);
                    }
                    catch (Exception ce) { Plugin.LogInfo("Pets: own furniture class for " + it.Name + ": " + ce.Message); }
                    // The built model replaces the template's prefab.
                    preset.prefab = proto;
                    preset.cost = it.Cost;
                    // Together with the next line, this makes the copy buyable and listed in the
                    // Decor menu, whatever the template had.
                    preset.purchasable = true;
                    preset.disableFromDecorMenu = false;
                    // Every copy goes into the Plants decor class, whatever its Kind.
                    preset.decorClass = FurniturePreset.DecorClass.Plants;
                    preset.universalDesignStyle = true;
                    // Errors while adding design styles are ignored; the copy then keeps the
                    // styles it already had.
                    try
                    {
                        // every design style the game keeps a list for
                        AddAllKeys(tb.furnitureDesignStyleRef, preset.designStyles);
                    }
                    catch { }
                    // Resets template settings that would tie the copy to room decor, room size,
                    // wealth, map data or a special role such as plant, art, job board, work
                    // position or camera.
                    preset.inheritColouringFromDecor = false;
                    preset.inheritGrubFromDecor = false;
                    preset.minimumRoomSize = 0;
                    preset.minimumWealth = 0;
                    preset.imagePrefabOverride = null;
                    preset.map = null;
                    preset.isPlant = false;
                    preset.isArt = false;
                    preset.isJobBoard = false;
                    preset.isWorkPosition = false;
                    preset.isSecurityCamera = false;
                    // Lists carried over from the template are emptied, each in its own try, so
                    // one failure does not skip the others.
                    try { preset.variations?.Clear(); } catch { }
                    try { preset.subObjects?.Clear(); } catch { }
                    try { preset.integratedInteractables?.Clear(); } catch { }
                    try { preset.spawnObjectsOnPlacement?.Clear(); } catch { }
                    try { preset.possibleColours?.Clear(); } catch { }
                    // Gathers every room filter used by any game preset into the copy's list,
                    // skipping ones already there, so the list ends up as the union of all of
                    // them. Errors are swallowed, and filters added before an error stay.
                    try
                    {
                        // every room filter that any game piece allows
                        foreach (var existing in tb.allFurniture)
                            if (existing != null && existing.allowedRoomFilters != null)
                                foreach (var filter in existing.allowedRoomFilters)
                                    if (filter != null && !preset.allowedRoomFilters.Contains(filter))
                                        preset.allowedRoomFilters.Add(filter);
                    }
                    catch { }

                    // When PetModels has no icon, the template's static image stays on the copy.
                    var icon = PetModels.Icon(it.Model);
                    if (icon != null) preset.staticImage = icon;

                    // Keeps the preset asset from being unloaded as unused.
                    preset.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // The preset joins the furniture list first, then every room-type and
                    // design-style list. Those helpers skip any list that already holds it or does
                    // not take its type.
                    tb.allFurniture.Add(preset);
                    AddToEveryList(tb.furnitureRoomTypeRef, preset);
                    // After this, each mesh of the copy is keyed to the preset. A mesh already in
                    // that lookup keeps its existing entry, because AddToDictionary never replaces
                    // one.
                    AddToEveryList(tb.furnitureDesignStyleRef, preset);
                    // the game's lookup from prefab mesh to preset: one key per mesh of the copy
                    foreach (var mf in proto.GetComponentsInChildren<MeshFilter>(true))
                        if (mf != null && mf.sharedMesh != null)
                            AddToDictionary(tb.furnitureMeshReference, mf.sharedMesh, preset);
                    // The item enters _byName only after the preset is registered, so the name
                    // lookups answer yes only for finished copies and reused names.
                    _byName[it.Name] = it;
                    Presets.Add(preset);
                    added++;
                }
                // Example: 3 copies with one model missing read "3 pet furniture added … ; models
                // missing: x", with the template's name in the quotes.
                _info = $"{added} pet furniture added to the Decoration category (copied from '{template.name}')"
                        + (missing.Count > 0 ? "; models missing: " + string.Join(", ", missing) : "");
                Plugin.LogInfo("Pets: " + _info);
                // Logs the identity summary and the change made on the last copied preset.
                Plugin.LogInfo("Pets: " + IdInfo + " – made its own: " + IdChanged);
            }
            catch (Exception e)
            {
                // Any exception outside the per-item guards ends the pass. Items handled before it
                // stay registered, and _info carries the message.
                _info = "failed: " + e.Message;
                Plugin.LogInfo("Pets: Decor furniture " + _info);
            }
        }

        /// <summary>Moves a wall piece's model and collider back so it stands
        /// against the wall.</summary>
        private static void PushToWall(GameObject proto, Item it)
        {
            // A failure is logged and the method stops there, so the model may be left where it
            // was built.
            try
            {
                // Without model data for the basename, nothing is moved.
                var model = PetModels.Get(it.Model);
                if (model == null) return;
                // The same scale PetModels applies for this Size.
                float scale = PetModels.ScaleFor(it.Model, it.Size);
                // The model's front-to-back size after scaling.
                float depth = model.Size.z * scale;
                // Moves the model back until half its depth sits at 0.76, with the amount given in
                // units before scaling; the 0.0001 floor avoids dividing by zero. Example: scale 2
                // and model depth 0.3 give depth 0.6, then 0.76 - 0.3 = 0.46, and 0.46 / 2 = 0.23.
                // A piece at least 1.52 deep is not moved at all.
                float shift = Mathf.Max(0f, 0.76f - depth / 2f) / Mathf.Max(0.0001f, scale);
                // Only the direct children move, so the root object's own position and pivot stay
                // where they were.
                for (int i = 0; i < proto.transform.childCount; i++)
                    proto.transform.GetChild(i).localPosition -= new Vector3(0f, 0f, shift);
                // The collider's center moves by the same amount, so it stays over the shifted
                // model.
                var box = proto.GetComponent<BoxCollider>();
                if (box != null) box.center -= new Vector3(0f, 0f, shift);
            }
            catch (Exception e) { Plugin.LogInfo("Pets: " + it.Name + " to the wall: " + e.Message); }
        }

        /// <summary>Gives the copy its own name and numeric id wherever it still
        /// shares a non-empty string or non-zero int property (declared on
        /// SoCustomComparison) with the original.</summary>
        internal static string MakeOwnIdentity(UnityEngine.Object copy, UnityEngine.Object original, string newName)
        {
            // Descriptions of each replaced value, joined into the returned text.
            var changed = new List<string>();
            try
            {
                // Walks up the copy's type chain to the class named SoCustomComparison; only
                // properties declared on that class are touched.
                var t = copy.GetType();
                while (t != null && t.Name != "SoCustomComparison") t = t.BaseType;
                // When no type in the chain has that name, nothing is changed and this text is
                // returned.
                if (t == null) return "no SoCustomComparison base";
                // a stable numeric id derived from the new name
                int seed = 17;
                // Unchecked int arithmetic, so long names wrap around without error. Example for
                // the name "AB": 17*31+65 = 592, then 592*31+66 = 18418.
                foreach (char ch in newName) seed = seed * 31 + ch;
                // The remainder lies between -899999 and 899999, so Math.Abs never meets
                // int.MinValue, and the id lands between 100000 and 999999. For "AB", 18418 +
                // 100000 = 118418. The same name always gives the same id, and two names can give
                // the same id.
                int newId = Math.Abs(seed % 900000) + 100000;
                foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    // Only readable and writable properties without index parameters are
                    // considered.
                    if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0) continue;
                    var value = p.GetValue(copy);
                    var sameAs = p.GetValue(original);
                    if (p.PropertyType == typeof(string))
                    {
                        var s = value as string;
                        // A string is replaced only when it is non-empty and equal to the
                        // original's, so empty values and values already different are kept.
                        if (s != null && s.Length > 0 && s == sameAs as string)
                        {
                            p.SetValue(copy, newName);
                            changed.Add($"{p.Name} '{s}'→'{newName}'");
                        }
                    }
                    else if (p.PropertyType == typeof(int) && value is int old)
                    {
                        // An int is replaced only when it is non-zero and equal to the original's;
                        // zero is left as it is.
                        if (old != 0 && object.Equals(value, sameAs))
                        {
                            p.SetValue(copy, newId);
                            changed.Add($"{p.Name} {old}→{newId}");
                        }
                    }
                }
                // Only the first call fills IdInfo. Each getter is read inside its own try, so a
                // failing one shows as an empty value instead of ending the summary.
                if (IdInfo.Length == 0)
                    IdInfo = "identity members of " + t.Name + ": "
                        + string.Join(", ", t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                            .Select(x =>
                            {
                                object v = null;
                                try { v = x.GetIndexParameters().Length == 0 ? x.GetValue(original) : null; } catch { }
                                return $"{x.PropertyType.Name} {x.Name} = {v}";
                            }));
            }
            catch (Exception e) { changed.Add("error " + e.Message); }
            // Returns the joined changes, or "nothing shared". If reflection threw partway, the
            // text includes "error …", and changes made before the error stay on the copy.
            return changed.Count > 0 ? string.Join("; ", changed) : "nothing shared";
        }

        /// <summary>Name of the game piece copied from.</summary>
        internal static string Source => _source;
        /// <summary>
        /// Empty until TryRegister picks a template.
        /// </summary>
        private static string _source = "";

        /// <summary>Adds every key of a dictionary to a list, by reflection,
        /// skipping keys the list already holds.</summary>
        private static void AddAllKeys(object dict, object list)
        {
            // Either argument being null means nothing is added.
            if (dict == null || list == null) return;
            // Everything is looked up by member name, so any dictionary type with a Keys property
            // and a parameterless GetEnumerator fits.
            var keys = dict.GetType().GetProperty("Keys")?.GetValue(dict);
            var en = keys?.GetType().GetMethod("GetEnumerator", Type.EmptyTypes)?.Invoke(keys, null);
            var add = list.GetType().GetMethod("Add");
            var contains = list.GetType().GetMethod("Contains");
            // Without an enumerator or an Add method nothing happens; without a Contains method,
            // keys are added with no duplicate check.
            if (en == null || add == null) return;
            // There is no try here, so reflection errors reach the caller, which in TryRegister
            // ignores them.
            while ((bool)en.GetType().GetMethod("MoveNext").Invoke(en, null))
            {
                var k = en.GetType().GetProperty("Current").GetValue(en);
                // A key is added only if it fits Add's parameter type and the list does not
                // already hold it.
                if (k != null && add.GetParameters()[0].ParameterType.IsInstanceOfType(k)
                    && !(contains != null && (bool)contains.Invoke(list, new object[] { k })))
                    add.Invoke(list, new object[] { k });
            }
        }

        /// <summary>Adds key → value to a dictionary by reflection, unless the
        /// key is already there or the types do not fit.</summary>
        private static void AddToDictionary(object dict, object key, object value)
        {
            // A null dictionary is ignored.
            if (dict == null) return;
            try
            {
                var t = dict.GetType();
                var contains = t.GetMethod("ContainsKey");
                var add = t.GetMethod("Add");
                if (add == null) return;
                var ps = add.GetParameters();
                // Add must take exactly two parameters that accept this key and value; anything
                // else returns with no change.
                if (ps.Length != 2 || !ps[0].ParameterType.IsInstanceOfType(key)
                    || !ps[1].ParameterType.IsInstanceOfType(value)) return;
                // Checking ContainsKey first skips duplicate keys instead of letting Add fail on
                // them. When ContainsKey cannot be found, Add is tried anyway, and any failure is
                // swallowed below.
                if (contains != null && (bool)contains.Invoke(dict, new object[] { key })) return;
                add.Invoke(dict, new object[] { key, value });
            }
            catch { }
        }

        /// <summary>Adds the preset to every list of one game lookup (room type
        /// or design style: key → list of presets), by reflection.</summary>
        private static void AddToEveryList(object dict, object preset)
        {
            if (dict == null) return;
            // Any error is logged and stops the walk; lists already handled keep the preset.
            try
            {
                // Only the dictionary's values, the preset lists, are used; the keys are not read.
                var values = dict.GetType().GetProperty("Values")?.GetValue(dict);
                var en = values?.GetType().GetMethod("GetEnumerator", Type.EmptyTypes)?.Invoke(values, null);
                if (en == null) return;
                var mn = en.GetType().GetMethod("MoveNext");
                var cur = en.GetType().GetProperty("Current");
                var lists = new List<object>();
                // All non-null lists are collected before the first Add, so the enumeration has
                // finished before anything is changed.
                while ((bool)mn.Invoke(en, null)) { var l = cur.GetValue(en); if (l != null) lists.Add(l); }
                foreach (var list in lists)
                {
                    var lt = list.GetType();
                    var contains = lt.GetMethod("Contains");
                    var add = lt.GetMethod("Add");
                    // Lists whose Add does not take exactly one argument of the preset's type are
                    // skipped.
                    if (add == null || add.GetParameters().Length != 1
                        || !add.GetParameters()[0].ParameterType.IsInstanceOfType(preset)) continue;
                    // A list that already holds the preset is skipped, so repeated calls add no
                    // duplicates.
                    if (contains != null && (bool)contains.Invoke(list, new object[] { preset })) continue;
                    add.Invoke(list, new object[] { preset });
                }
            }
            catch (Exception e) { Plugin.LogInfo("Pets: Decor look-up: " + e.Message); }
        }
    }
}
