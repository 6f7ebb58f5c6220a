/*
 * Builds a fixed catalog of jobs. Each JobDef gives a title, a category, one or more preset
 * strings and the WorkTask entries that job offers, plus optional perk text and, for the last two
 * jobs, the NoWage and AnyTime flags. Keyword arrays at the head of each batch are shared
 * vocabulary, and the Join helper merges them into task keyword lists. Tasks are private static
 * readonly fields, and many are listed in more than one job. Callers pass one list to the six
 * AddBatch methods, and each method only appends to it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using SodApi;
using UnityEngine;

namespace NewLife
{
    /// <summary>
    /// Every field here is private static readonly. Readonly fixes only the field itself, so the
    /// elements of a keyword array can still be overwritten by code inside this class. C# runs
    /// static field initializers top to bottom, so a keyword array must be declared above any task
    /// whose initializer reads it. The AddBatch methods run only after initialization has finished,
    /// so they can name tasks declared anywhere in the class.
    /// </summary>
    static class JobCatalog
    {
        /// <summary>
        /// Copies every word of each array, in argument order, into one new array and keeps
        /// duplicates. For example, Join(Washrooms, Surfaces) gives 6 + 5 = 11 words. With no
        /// arguments it returns an empty array. A null element makes List.AddRange throw
        /// ArgumentNullException, which is what happens if an array is declared below the task that
        /// joins it. Inside the static initializer that error surfaces as a
        /// TypeInitializationException the first time the class is used.
        /// </summary>
        static string[] Join(params string[][] sets)
        {
            var l = new List<string>();
            foreach (var s in sets) l.AddRange(s);
            return l.ToArray();
        }

        /// <summary>
        /// Some words appear in more than one list. "counter" is in Surfaces, Prep and BarStuff,
        /// "sink" and "basin" are in both Washrooms and Sinks, and "tap" is in both Sinks and
        /// BarStuff.
        /// </summary>
        static readonly string[] Washrooms = { "toilet", "urinal", "sink", "basin", "shower", "bath" };
        static readonly string[] Bins = { "bin", "trash", "rubbish", "waste", "garbage" };
        static readonly string[] Surfaces = { "table", "desk", "counter", "worktop", "bench" };
        static readonly string[] Cooking = { "oven", "stove", "hob", "cooker", "grill", "fryer", "frying", "saucepan", "microwave" };
        static readonly string[] Prep = { "counter", "worktop", "fridge", "freezer", "chopping", "prep" };
        static readonly string[] Sinks = { "sink", "basin", "dish", "tap", "washing" };
        static readonly string[] Washers = { "wash", "laundry", "dryer", "tumble", "machine" };
        static readonly string[] BarStuff = { "bar", "counter", "tap", "beer", "pump" };

        /// <summary>
        /// Keywords is the 11-word union of Washrooms and Surfaces. The {0} in Done is a
        /// composite-format slot, and the code that formats Done has to supply its value. Clean is
        /// listed under four jobs: Janitor, Building Janitor, Laundry Worker and Nurse.
        /// </summary>
        static readonly WorkTask Clean = new WorkTask
        {
            Id = "clean", Label = "Clean", Bar = "Cleaning",
            Keywords = Join(Washrooms, Surfaces),
            Seconds = 6, PayFactor = 0.4f, CooldownMinutes = 180,
            Done = "Cleaned the {0}"
        };
        /// <summary>
        /// CooldownMinutes 240 is four hours. This task is shared by Janitor, Building Janitor and
        /// Kitchen Hand.
        /// </summary>
        static readonly WorkTask EmptyBin = new WorkTask
        {
            Id = "empty-bin", Label = "Empty the bin", Bar = "Emptying",
            Keywords = Bins, Seconds = 4, PayFactor = 0.3f, CooldownMinutes = 240,
            Done = "Emptied the {0}"
        };
        /// <summary>
        /// Unlike most batch-1 tasks, this one sets Targets, here to Furniture alone. It also sets
        /// AnywhereInBuilding, which is what the Building Janitor perk text describes. Engineer
        /// lists it as well.
        /// </summary>
        static readonly WorkTask CheckLights = new WorkTask
        {
            Id = "check-lights", Label = "Check the wiring", Bar = "Checking",
            Targets = ActionTargets.Furniture,
            Keywords = new[] { "light", "switch", "fuse", "breaker" },
            AnywhereInBuilding = true, Seconds = 5, PayFactor = 0.4f, CooldownMinutes = 360,
            Done = "Checked the {0}"
        };
        /// <summary>
        /// Sets no Keywords and restricts Targets to Doors. Its 720-minute cooldown is twelve
        /// hours. Building Janitor and Porter both list it.
        /// </summary>
        static readonly WorkTask FixDoor = new WorkTask
        {
            Id = "fix-door", Label = "Oil the hinges", Bar = "Fixing",
            Targets = ActionTargets.Doors,
            AnywhereInBuilding = true, Seconds = 7, PayFactor = 0.5f, CooldownMinutes = 720,
            Done = "Fixed the {0}"
        };
        /// <summary>
        /// "machine" in Washers is also in the Machines and Plant lists used by industrial tasks.
        /// </summary>
        static readonly WorkTask RunWash = new WorkTask
        {
            Id = "run-wash", Label = "Run a wash", Bar = "Loading the machine",
            Keywords = Washers, Seconds = 8, PayFactor = 0.6f, CooldownMinutes = 90,
            Done = "Started a load in the {0}"
        };
        /// <summary>
        /// Keywords has seven words: the five Surfaces plus "shelf" and "basket". Done has no {0}
        /// slot, so the message does not vary with its target.
        /// </summary>
        static readonly WorkTask FoldLaundry = new WorkTask
        {
            Id = "fold-laundry", Label = "Fold laundry", Bar = "Folding",
            Keywords = Join(Surfaces, new[] { "shelf", "basket" }),
            Seconds = 6, PayFactor = 0.4f, CooldownMinutes = 120,
            Done = "Folded a pile of laundry"
        };
        /// <summary>
        /// Shared by Kitchen Hand, Sous Chef and Bar Staff.
        /// </summary>
        static readonly WorkTask WashDishes = new WorkTask
        {
            Id = "wash-dishes", Label = "Wash the dishes", Bar = "Washing up",
            Keywords = Sinks, Seconds = 7, PayFactor = 0.5f, CooldownMinutes = 90,
            Done = "Washed a stack of dishes"
        };
        /// <summary>
        /// Prep includes "counter" and "worktop", which are also in Surfaces, so the Prep and Clean
        /// keyword lists overlap.
        /// </summary>
        static readonly WorkTask PrepFood = new WorkTask
        {
            Id = "prep-food", Label = "Prep food", Bar = "Chopping",
            Keywords = Prep, Seconds = 7, PayFactor = 0.5f, CooldownMinutes = 90,
            Done = "Prepped ingredients"
        };
        /// <summary>
        /// PayFactor 0.7 is the highest of the batch-1 tasks.
        /// </summary>
        static readonly WorkTask CookOrder = new WorkTask
        {
            Id = "cook-order", Label = "Cook an order", Bar = "Cooking",
            Keywords = Cooking, Seconds = 9, PayFactor = 0.7f, CooldownMinutes = 60,
            Done = "Cooked an order on the {0}"
        };
        /// <summary>
        /// Defines its keywords inline rather than through a shared array.
        /// </summary>
        static readonly WorkTask CheckStock = new WorkTask
        {
            Id = "check-stock", Label = "Check the stock", Bar = "Counting stock",
            Keywords = new[] { "fridge", "freezer", "pantry", "shelf", "cupboard", "tinned", "snack" },
            Seconds = 6, PayFactor = 0.6f, CooldownMinutes = 240,
            Done = "Checked the kitchen stock"
        };
        /// <summary>
        /// Targets citizens only and sets CustomersOnly, with no Keywords. The "(tip)" in Done is
        /// literal text that follows the {0} slot.
        /// </summary>
        static readonly WorkTask TakeOrder = new WorkTask
        {
            Id = "take-order", Label = "Take their order", Bar = "Taking the order",
            Targets = ActionTargets.Citizens, CustomersOnly = true,
            Seconds = 3, PayFactor = 0.4f, CooldownMinutes = 60,
            Done = "Took an order from {0} (tip)"
        };
        /// <summary>
        /// Combines three ActionTargets values with |, so its Keywords are not limited to one kind
        /// of target.
        /// </summary>
        static readonly WorkTask ClearTable = new WorkTask
        {
            Id = "clear-table", Label = "Clear the table", Bar = "Clearing",
            Targets = ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other,
            Keywords = new[] { "table", "ashtray", "menu", "ketchup", "mustard", "salt", "pepper", "vinegar" },
            Seconds = 4, PayFactor = 0.25f, CooldownMinutes = 90,
            Done = "Cleared a table"
        };
        /// <summary>
        /// Has the same target rules as TakeOrder: citizens with CustomersOnly.
        /// </summary>
        static readonly WorkTask ServeDrink = new WorkTask
        {
            Id = "serve-drink", Label = "Serve a drink", Bar = "Pouring",
            Targets = ActionTargets.Citizens, CustomersOnly = true,
            Seconds = 4, PayFactor = 0.5f, CooldownMinutes = 60,
            Done = "Served a drink to {0} (tip)"
        };
        /// <summary>
        /// BarStuff shares "counter" with Surfaces and Prep, and "tap" with Sinks.
        /// </summary>
        static readonly WorkTask WipeBar = new WorkTask
        {
            Id = "wipe-bar", Label = "Wipe down", Bar = "Wiping",
            Keywords = BarStuff, Seconds = 4, PayFactor = 0.3f, CooldownMinutes = 90,
            Done = "Wiped down the {0}"
        };
        /// <summary>
        /// Its 45-minute cooldown is the shortest of any task in this class.
        /// </summary>
        static readonly WorkTask BrewCoffee = new WorkTask
        {
            Id = "brew-coffee", Label = "Brew coffee", Bar = "Brewing",
            Keywords = new[] { "coffee", "espresso", "commercial" },
            Seconds = 5, PayFactor = 0.4f, CooldownMinutes = 45,
            Done = "Brewed a pot of coffee"
        };
        /// <summary>
        /// Restricts Targets to Items and Other. It is listed in six jobs: Wait Staff, Shop
        /// Assistant, Shopkeeper, Retail Owner, El Gen Representative and Weapons Dealer.
        /// </summary>
        static readonly WorkTask WorkTill = new WorkTask
        {
            Id = "work-till", Label = "Ring up sales", Bar = "Counting the till",
            Targets = ActionTargets.Items | ActionTargets.Other,
            Keywords = new[] { "shop", "counter", "cash", "register", "till" },
            Seconds = 6, PayFactor = 0.5f, CooldownMinutes = 120,
            Done = "Rang up the day's sales"
        };

        /// <summary>
        /// Appends eight jobs in a fixed order and never clears or checks the list. Calling it
        /// twice adds every job twice, and a null list throws on the first Add.
        /// </summary>
        public static void AddBatch1(List<JobDef> jobs)
        {
            // Perks is plain text; nothing in this class grants what it describes.
            jobs.Add(new JobDef
            {
                Title = "Janitor", Category = "Service", Presets = new[] { "Janitor" },
                Tasks = new[] { Clean, EmptyBin },
                Perks = "Keys to the workplace's cleaning rooms (via its keys)"
            });
            // Names SortMail, which is declared further down. That works because this method runs
            // after all static fields are initialized.
            jobs.Add(new JobDef
            {
                Title = "Building Janitor", Category = "Service", Presets = new[] { "BuildingJanitor" },
                Tasks = new[] { CheckLights, FixDoor, SortMail, Clean, EmptyBin },
                Perks = "Wiring and door jobs anywhere in the workplace's building"
            });
            // Omits Perks, leaving that member at whatever WorkTask's JobDef default is.
            jobs.Add(new JobDef
            {
                Title = "Laundry Worker", Category = "Service", Presets = new[] { "LaundryWorker" },
                Tasks = new[] { RunWash, FoldLaundry, Clean }
            });
            // Kitchen Hand, Sous Chef and Head Chef all share PrepFood, in different list
            // positions.
            jobs.Add(new JobDef
            {
                Title = "Kitchen Hand", Category = "Food", Presets = new[] { "KitchenHand" },
                Tasks = new[] { WashDishes, PrepFood, EmptyBin }
            });
            // Shares all three of its tasks with Kitchen Hand and Head Chef apart from CookOrder.
            jobs.Add(new JobDef
            {
                Title = "Sous Chef", Category = "Food", Presets = new[] { "SousChef" },
                Tasks = new[] { CookOrder, PrepFood, WashDishes }
            });
            // Replaces WashDishes from the Sous Chef list with CheckStock.
            jobs.Add(new JobDef
            {
                Title = "Head Chef", Category = "Food", Presets = new[] { "HeadChef" },
                Tasks = new[] { CookOrder, CheckStock, PrepFood }
            });
            // Mixes one citizen-targeted task, TakeOrder, with three object-targeted ones.
            jobs.Add(new JobDef
            {
                Title = "Wait Staff", Category = "Food", Presets = new[] { "WaitStaff" },
                Tasks = new[] { TakeOrder, ClearTable, BrewCoffee, WorkTill }
            });
            // Shares BrewCoffee with Wait Staff and WashDishes with the kitchen jobs.
            jobs.Add(new JobDef
            {
                Title = "Bar Staff", Category = "Food", Presets = new[] { "BarStaff" },
                Tasks = new[] { ServeDrink, WipeBar, WashDishes, BrewCoffee }
            });
        }

        // ---- Batch 2: shops, the rest of security, simple industry ----

        static readonly string[] Shelves = { "shelf", "shelving", "rack", "display", "stand", "fridge", "freezer", "crate" };
        /// <summary>
        /// Paper feeds SortPaperwork directly, and DoBooks, CookBooks and FileReport through Join.
        /// It must therefore stay above all of them.
        /// </summary>
        static readonly string[] Paper = { "desk", "paper", "filing", "cabinet", "roster", "folder", "drawer" };
        /// <summary>
        /// Most of these words also appear in the batch-3 Computers list.
        /// </summary>
        static readonly string[] Screens = { "camera", "monitor", "cctv", "screen", "computer", "cruncher", "terminal" };
        static readonly string[] Alarms = { "alarm", "keypad", "breaker", "siren", "panel" };
        /// <summary>
        /// Machines and Plant share "machine", "generator", "tank" and "vat".
        /// </summary>
        static readonly string[] Machines = { "machine", "lathe", "press", "drill", "conveyor", "generator", "industrial", "workbench", "vat", "tank" };
        /// <summary>
        /// Read by RepairMachine and, through Join, by InspectHazard.
        /// </summary>
        static readonly string[] Plant = { "generator", "pump", "boiler", "pipe", "valve", "breaker", "fuse", "tank", "vat", "machine" };

        /// <summary>
        /// Listed in five jobs: Shop Assistant, Shopkeeper, Retail Owner, Black Market Trader and
        /// Weapons Dealer.
        /// </summary>
        static readonly WorkTask Restock = new WorkTask
        {
            Id = "restock", Label = "Restock", Bar = "Restocking",
            Keywords = Shelves, Seconds = 6, PayFactor = 0.5f, CooldownMinutes = 120,
            Done = "Restocked the {0}"
        };
        /// <summary>
        /// The "(commission)" suffix in Done is literal text.
        /// </summary>
        static readonly WorkTask HelpCustomer = new WorkTask
        {
            Id = "help-customer", Label = "Help them find something", Bar = "Helping",
            Targets = ActionTargets.Citizens, CustomersOnly = true,
            Seconds = 4, PayFactor = 0.5f, CooldownMinutes = 60,
            Done = "Helped {0} (commission)"
        };
        /// <summary>
        /// MaxPerDay 1 and PayFactor 1.0 back the Retail Owner perk text about a full hour's wage.
        /// Its keywords are ten words, Paper plus three extras, the same expression CookBooks uses.
        /// </summary>
        static readonly WorkTask DoBooks = new WorkTask
        {
            Id = "do-books", Label = "Do the books", Bar = "Going through the accounts",
            Keywords = Join(Paper, new[] { "safe", "computer", "cruncher" }),
            Seconds = 10, PayFactor = 1.0f, CooldownMinutes = 360, MaxPerDay = 1,
            Done = "Balanced the books"
        };
        /// <summary>
        /// Pairs CustomersOnly with AnywhereInCity. It is the only task of the Street Stall Vendor.
        /// </summary>
        static readonly WorkTask SellPasserby = new WorkTask
        {
            Id = "sell-passerby", Label = "Sell them something", Bar = "Selling",
            Targets = ActionTargets.Citizens, CustomersOnly = true, AnywhereInCity = true,
            Seconds = 4, PayFactor = 0.6f, CooldownMinutes = 120,
            Done = "Sold something to {0}"
        };
        /// <summary>
        /// The field is named SignInVisitor, but its Id is "sign-in". The Id string is the one
        /// stored on the task.
        /// </summary>
        static readonly WorkTask SignInVisitor = new WorkTask
        {
            Id = "sign-in", Label = "Sign them in", Bar = "Signing in",
            Targets = ActionTargets.Citizens, CustomersOnly = true,
            Seconds = 3, PayFactor = 0.3f, CooldownMinutes = 120,
            Done = "Signed {0} in"
        };
        /// <summary>
        /// Uses the same three keywords as HandleComplaint.
        /// </summary>
        static readonly WorkTask AnswerPhone = new WorkTask
        {
            Id = "answer-phone", Label = "Take messages", Bar = "On the phone",
            Keywords = new[] { "phone", "telephone", "switchboard" },
            Seconds = 5, PayFactor = 0.4f, CooldownMinutes = 60,
            Done = "Took the messages"
        };
        /// <summary>
        /// Uses the Paper array directly, with no extra words.
        /// </summary>
        static readonly WorkTask SortPaperwork = new WorkTask
        {
            Id = "sort-paperwork", Label = "Sort the paperwork", Bar = "Filing",
            Keywords = Paper, Seconds = 6, PayFactor = 0.4f, CooldownMinutes = 120,
            Done = "Sorted the paperwork"
        };
        /// <summary>
        /// Differs from PatrolDoorBuilding only in its Id and in not setting AnywhereInBuilding.
        /// Label and Done are the same. Security Guard gets this one, and the desk guard gets the
        /// building-wide one.
        /// </summary>
        static readonly WorkTask PatrolDoor = new WorkTask
        {
            Id = "patrol-door", Label = "Check this door", Bar = "Checking",
            Targets = ActionTargets.Doors,
            Seconds = 3, PayFactor = 0.25f, CooldownMinutes = 120,
            Done = "Door checked – all secure"
        };
        /// <summary>
        /// The separate Id keeps this task distinct from PatrolDoor even though both show the same
        /// label and message. Every Id in this class is unique.
        /// </summary>
        static readonly WorkTask PatrolDoorBuilding = new WorkTask
        {
            Id = "patrol-door-building", Label = "Check this door", Bar = "Checking",
            Targets = ActionTargets.Doors, AnywhereInBuilding = true,
            Seconds = 3, PayFactor = 0.25f, CooldownMinutes = 120,
            Done = "Door checked – all secure"
        };
        /// <summary>
        /// Listed in Security Guard, Security Guard (Desk) and Enforcer.
        /// </summary>
        static readonly WorkTask WatchCameras = new WorkTask
        {
            Id = "watch-cameras", Label = "Check the cameras", Bar = "Watching the feeds",
            Keywords = Screens, Seconds = 8, PayFactor = 0.6f, CooldownMinutes = 90,
            Done = "Watched the camera feeds – nothing unusual"
        };
        /// <summary>
        /// "breaker" in Alarms is also in Plant and in the CheckLights keywords.
        /// </summary>
        static readonly WorkTask CheckAlarm = new WorkTask
        {
            Id = "check-alarm", Label = "Test the alarm", Bar = "Testing",
            Keywords = Alarms, Seconds = 5, PayFactor = 0.4f, CooldownMinutes = 240,
            Done = "Tested the {0}"
        };
        /// <summary>
        /// Shares the Machines list with InspectFloor, and Foreman lists both tasks.
        /// </summary>
        static readonly WorkTask RunMachine = new WorkTask
        {
            Id = "run-machine", Label = "Run the machine", Bar = "Operating",
            Keywords = Machines, Seconds = 10, PayFactor = 0.8f, CooldownMinutes = 90,
            Done = "Ran a batch on the {0}"
        };
        /// <summary>
        /// Its keywords overlap with those of LogShipment and CarryDelivery, such as "crate", "box"
        /// and "pallet".
        /// </summary>
        static readonly WorkTask QualityCheck = new WorkTask
        {
            Id = "quality-check", Label = "Quality check", Bar = "Inspecting",
            Keywords = new[] { "crate", "box", "pallet", "barrel", "container", "product" },
            Seconds = 5, PayFactor = 0.4f, CooldownMinutes = 120,
            Done = "Checked a batch – passed"
        };
        /// <summary>
        /// Combines AnywhereInBuilding, a 720-minute (twelve-hour) cooldown and MaxPerDay 6. It is
        /// listed in Building Janitor, Receptionist, Security Guard (Desk) and Porter.
        /// </summary>
        static readonly WorkTask SortMail = new WorkTask
        {
            Id = "sort-mail", Label = "Sort the mail", Bar = "Sorting letters",
            Keywords = new[] { "mail", "letterbox", "pigeonhole" },
            AnywhereInBuilding = true, Seconds = 4, PayFactor = 0.2f, CooldownMinutes = 720, MaxPerDay = 6,
            Done = "Sorted the mail"
        };
        /// <summary>
        /// Its 12 seconds tie with CookBooks as the longest duration here.
        /// </summary>
        static readonly WorkTask RepairMachine = new WorkTask
        {
            Id = "repair-machine", Label = "Service it", Bar = "Servicing",
            Keywords = Plant, Seconds = 12, PayFactor = 1.0f, CooldownMinutes = 240, MaxPerDay = 3,
            Done = "Serviced the {0}"
        };

        /// <summary>
        /// Appends nine jobs in order, with the same append-only behavior as AddBatch1.
        /// </summary>
        public static void AddBatch2(List<JobDef> jobs)
        {
            jobs.Add(new JobDef
            {
                Title = "Shop Assistant", Category = "Retail", Presets = new[] { "ShopAssistant" },
                Tasks = new[] { Restock, HelpCustomer, WorkTill }
            });
            // Has the same three tasks as Shop Assistant; only their order differs.
            jobs.Add(new JobDef
            {
                Title = "Shopkeeper", Category = "Retail", Presets = new[] { "Shopkeeper" },
                Tasks = new[] { WorkTill, Restock, HelpCustomer }
            });
            // Category "Owner" is shared with Company Director, Gambling Den Owner and Landlord.
            jobs.Add(new JobDef
            {
                Title = "Retail Owner", Category = "Owner", Presets = new[] { "RetailOwner" },
                Tasks = new[] { DoBooks, WorkTill, Restock },
                Perks = "The books pay a full hour's wage"
            });
            // Its only task uses AnywhereInCity, which matches the perk text about having no fixed
            // workplace.
            jobs.Add(new JobDef
            {
                Title = "Street Stall Vendor", Category = "Retail", Presets = new[] { "SelfEmployedStreetStallVendor" },
                Tasks = new[] { SellPasserby },
                Perks = "No fixed workplace: the street is your shop"
            });
            // Mixes one citizen task with three object tasks that use the phone, paper and mail
            // keywords.
            jobs.Add(new JobDef
            {
                Title = "Receptionist", Category = "Office", Presets = new[] { "Receptionist" },
                Tasks = new[] { SignInVisitor, AnswerPhone, SortPaperwork, SortMail }
            });
            // Uses PatrolDoor, which lacks AnywhereInBuilding.
            jobs.Add(new JobDef
            {
                Title = "Security Guard", Category = "Security", Presets = new[] { "SecurityGuard" },
                Tasks = new[] { PatrolDoor, WatchCameras, CheckAlarm }
            });
            // Swaps in PatrolDoorBuilding, and adds SignInVisitor and SortMail.
            jobs.Add(new JobDef
            {
                Title = "Security Guard (Desk)", Category = "Security", Presets = new[] { "SecurityGuardDesk" },
                Tasks = new[] { SignInVisitor, PatrolDoorBuilding, WatchCameras, SortMail },
                Perks = "Door rounds anywhere in the building"
            });
            // Both tasks are object-based; the job has no citizen task.
            jobs.Add(new JobDef
            {
                Title = "Machinist", Category = "Industrial", Presets = new[] { "Machinist" },
                Tasks = new[] { RunMachine, QualityCheck }
            });
            // Borrows CheckLights from batch 1, which sets AnywhereInBuilding.
            jobs.Add(new JobDef
            {
                Title = "Engineer", Category = "Industrial", Presets = new[] { "Engineer" },
                Tasks = new[] { RepairMachine, CheckLights, RunMachine }
            });
        }

        // ---- Batch 3: the office ----

        static readonly string[] Computers = { "computer", "cruncher", "terminal", "monitor", "screen", "typewriter" };
        /// <summary>
        /// Files overlaps Paper on "filing", "cabinet", "folder", "drawer" and "paper". It adds
        /// "archive" and drops "desk" and "roster".
        /// </summary>
        static readonly string[] Files = { "filing", "cabinet", "folder", "archive", "drawer", "paper" };
        /// <summary>
        /// "bench" and "workbench" also appear in Surfaces, Machines and the TestProduct extras.
        /// </summary>
        static readonly string[] LabGear = { "microscope", "centrifuge", "lab", "beaker", "test", "chemical", "workbench", "bench" };

        /// <summary>
        /// This and the other batch-3 tasks all set MaxPerDay explicitly, which few earlier tasks
        /// do.
        /// </summary>
        static readonly WorkTask CrunchReport = new WorkTask
        {
            Id = "crunch-report", Label = "Crunch a report", Bar = "Crunching numbers",
            Keywords = Computers, Seconds = 10, PayFactor = 0.8f, CooldownMinutes = 120, MaxPerDay = 4,
            Done = "Finished a report"
        };
        /// <summary>
        /// Keywords has nine words: the six Computers entries plus "workbench", "bench" and "desk".
        /// </summary>
        static readonly WorkTask TestProduct = new WorkTask
        {
            Id = "test-product", Label = "Test a unit", Bar = "Running tests",
            Keywords = Join(Computers, new[] { "workbench", "bench", "desk" }),
            Seconds = 8, PayFactor = 0.6f, CooldownMinutes = 90, MaxPerDay = 6,
            Done = "Tested a unit – logged the faults"
        };
        /// <summary>
        /// Shares its keywords with AnswerPhone but has a shorter 60-minute cooldown and MaxPerDay
        /// 6.
        /// </summary>
        static readonly WorkTask HandleComplaint = new WorkTask
        {
            Id = "handle-complaint", Label = "Handle complaints", Bar = "On the line",
            Keywords = new[] { "phone", "telephone", "switchboard" },
            Seconds = 6, PayFactor = 0.5f, CooldownMinutes = 60, MaxPerDay = 6,
            Done = "Calmed down an angry caller"
        };
        /// <summary>
        /// AnywhereInBuilding backs the Customer Service Technician perk text.
        /// </summary>
        static readonly WorkTask FixComputer = new WorkTask
        {
            Id = "fix-computer", Label = "Fix it", Bar = "Repairing",
            Keywords = new[] { "computer", "cruncher", "terminal", "printer", "phone" },
            AnywhereInBuilding = true, Seconds = 9, PayFactor = 0.8f, CooldownMinutes = 360, MaxPerDay = 4,
            Done = "Fixed the {0}"
        };
        /// <summary>
        /// Listed in HR Administrator, Head of HR, Office Manager and Chief Medical Officer.
        /// </summary>
        static readonly WorkTask ReviewFiles = new WorkTask
        {
            Id = "review-files", Label = "Review staff files", Bar = "Reading files",
            Keywords = Files, Seconds = 8, PayFactor = 0.6f, CooldownMinutes = 240, MaxPerDay = 3,
            Done = "Went through the staff files"
        };
        /// <summary>
        /// Uses StaffOnly instead of CustomersOnly. Its 480-minute cooldown is eight hours. Seven
        /// jobs list it, from Head of HR to Gambling Den Owner.
        /// </summary>
        static readonly WorkTask StaffCheckIn = new WorkTask
        {
            Id = "staff-check-in", Label = "Check in with them", Bar = "Talking shop",
            Targets = ActionTargets.Citizens, StaffOnly = true,
            Seconds = 4, PayFactor = 0.5f, CooldownMinutes = 480, MaxPerDay = 5,
            Done = "Checked in with {0}"
        };
        /// <summary>
        /// PayFactor 1.0 with MaxPerDay 2 backs the Company Director perk text. Five jobs list it:
        /// Marketing Executive, Company Director, R&amp;D Manager, Site Manager and Enforcer
        /// Captain.
        /// </summary>
        static readonly WorkTask HoldMeeting = new WorkTask
        {
            Id = "hold-meeting", Label = "Hold a meeting", Bar = "In a meeting",
            Targets = ActionTargets.Citizens, StaffOnly = true,
            Seconds = 10, PayFactor = 1.0f, CooldownMinutes = 720, MaxPerDay = 2,
            Done = "Held a meeting with {0}"
        };
        /// <summary>
        /// Keywords has seven words: Computers plus "desk".
        /// </summary>
        static readonly WorkTask WritePitch = new WorkTask
        {
            Id = "write-pitch", Label = "Write a pitch", Bar = "Writing copy",
            Keywords = Join(Computers, new[] { "desk" }),
            Seconds = 9, PayFactor = 0.7f, CooldownMinutes = 180, MaxPerDay = 3,
            Done = "Wrote an ad campaign pitch"
        };
        /// <summary>
        /// Its keywords are a subset of Paper.
        /// </summary>
        static readonly WorkTask SignOff = new WorkTask
        {
            Id = "sign-off", Label = "Sign off paperwork", Bar = "Signing",
            Keywords = new[] { "desk", "paper", "folder", "filing" },
            Seconds = 5, PayFactor = 0.6f, CooldownMinutes = 240, MaxPerDay = 3,
            Done = "Signed off the paperwork"
        };
        /// <summary>
        /// Targets Items and Other, and sets AnywhereInBuilding, as the Porter perk text describes.
        /// </summary>
        static readonly WorkTask CarryDelivery = new WorkTask
        {
            Id = "carry-delivery", Label = "Carry it up", Bar = "Hauling",
            Targets = ActionTargets.Items | ActionTargets.Other,
            Keywords = new[] { "crate", "box", "parcel", "package", "pallet", "trolley", "cardboard" },
            AnywhereInBuilding = true, Seconds = 6, PayFactor = 0.4f, CooldownMinutes = 240, MaxPerDay = 6,
            Done = "Delivered the {0}"
        };

        /// <summary>
        /// Appends twelve jobs, with the same append-only behavior as the other batches.
        /// </summary>
        public static void AddBatch3(List<JobDef> jobs)
        {
            // Uses the compact one-statement layout; the content rules are the same as in the
            // earlier batches.
            jobs.Add(new JobDef { Title = "Data Analyst", Category = "Office", Presets = new[] { "DataAnalyst" },
                Tasks = new[] { CrunchReport, SortPaperwork } });
            jobs.Add(new JobDef { Title = "QA Technician", Category = "Office", Presets = new[] { "QATechnician" },
                Tasks = new[] { TestProduct, QualityCheck } });
            // Sets Presets separately from the title line; FixComputer's AnywhereInBuilding backs
            // its perk.
            jobs.Add(new JobDef { Title = "Customer Service Technician", Category = "Office",
                Presets = new[] { "CustomerServiceTechnician" },
                Tasks = new[] { HandleComplaint, FixComputer },
                Perks = "Repairs anywhere in the workplace's building" });
            jobs.Add(new JobDef { Title = "HR Administrator", Category = "Office", Presets = new[] { "HRAdministrator" },
                Tasks = new[] { ReviewFiles, SortPaperwork, AnswerPhone } });
            // Head of HR, Office Manager and Supervisor all combine StaffCheckIn with SignOff.
            jobs.Add(new JobDef { Title = "Head of HR", Category = "Office", Presets = new[] { "HeadOfHR" },
                Tasks = new[] { ReviewFiles, StaffCheckIn, SignOff } });
            jobs.Add(new JobDef { Title = "Marketing Executive", Category = "Office",
                Presets = new[] { "MarketingExecutive" }, Tasks = new[] { WritePitch, HoldMeeting } });
            jobs.Add(new JobDef { Title = "Accountant", Category = "Office", Presets = new[] { "Accountant" },
                Tasks = new[] { DoBooks, CrunchReport, SortPaperwork } });
            jobs.Add(new JobDef { Title = "Office Manager", Category = "Office", Presets = new[] { "OfficeManager" },
                Tasks = new[] { StaffCheckIn, SignOff, ReviewFiles } });
            jobs.Add(new JobDef { Title = "Supervisor", Category = "Office", Presets = new[] { "Supervisor" },
                Tasks = new[] { StaffCheckIn, SignOff, SortPaperwork } });
            // Shares DoBooks with Retail Owner and Accountant.
            jobs.Add(new JobDef { Title = "Company Director", Category = "Owner", Presets = new[] { "CompanyDirector" },
                Tasks = new[] { HoldMeeting, SignOff, DoBooks },
                Perks = "Meetings and the books pay a full hour's wage" });
            // Of its three tasks, CarryDelivery, SortMail and FixDoor all set AnywhereInBuilding.
            jobs.Add(new JobDef { Title = "Porter", Category = "Service", Presets = new[] { "Porter" },
                Tasks = new[] { CarryDelivery, SortMail, FixDoor },
                Perks = "Deliveries anywhere in the workplace's building" });
            // Names RunLabTest, which is declared just below this method. That works because the
            // method runs after initialization.
            jobs.Add(new JobDef { Title = "Lab Worker", Category = "Industrial", Presets = new[] { "LabWorker" },
                Tasks = new[] { RunLabTest, QualityCheck } });
        }

        /// <summary>
        /// Its initializer reads LabGear, declared above, so initializer order holds. R&amp;D
        /// Manager in AddBatch4 also lists it.
        /// </summary>
        static readonly WorkTask RunLabTest = new WorkTask
        {
            Id = "run-lab-test", Label = "Run a test", Bar = "Running the test",
            Keywords = LabGear, Seconds = 10, PayFactor = 0.7f, CooldownMinutes = 120, MaxPerDay = 4,
            Done = "Ran a lab test – results logged"
        };

        // ---- Batch 4: medical, management, owners, enforcement ----

        static readonly WorkTask TreatPatient = new WorkTask
        {
            Id = "treat-patient", Label = "Treat them", Bar = "Treating",
            Targets = ActionTargets.Citizens, CustomersOnly = true,
            Seconds = 6, PayFactor = 0.6f, CooldownMinutes = 480, MaxPerDay = 6,
            Done = "Treated {0}"
        };
        /// <summary>
        /// Its keywords overlap Shelves ("fridge", "shelf") and Paper ("drawer").
        /// </summary>
        static readonly WorkTask RestockMeds = new WorkTask
        {
            Id = "restock-meds", Label = "Restock supplies", Bar = "Restocking",
            Keywords = new[] { "medicine", "medical", "cabinet", "cupboard", "fridge", "shelf", "trolley", "drawer" },
            Seconds = 5, PayFactor = 0.4f, CooldownMinutes = 240, MaxPerDay = 4,
            Done = "Restocked the {0}"
        };
        /// <summary>
        /// PayFactor 0.8 with a twelve-hour cooldown; El Gen Representative lists it.
        /// </summary>
        static readonly WorkTask PitchSync = new WorkTask
        {
            Id = "pitch-sync", Label = "Pitch a sync disk", Bar = "Selling the upgrade",
            Targets = ActionTargets.Citizens, CustomersOnly = true,
            Seconds = 5, PayFactor = 0.8f, CooldownMinutes = 720, MaxPerDay = 4,
            Done = "Sold {0} on a sync disk (commission)"
        };
        /// <summary>
        /// Reads the same Machines array as RunMachine but adds AnywhereInBuilding. Foreman and
        /// Site Manager perks or tasks depend on that difference.
        /// </summary>
        static readonly WorkTask InspectFloor = new WorkTask
        {
            Id = "inspect-floor", Label = "Inspect the line", Bar = "Inspecting",
            Keywords = Machines, AnywhereInBuilding = true,
            Seconds = 6, PayFactor = 0.5f, CooldownMinutes = 240, MaxPerDay = 5,
            Done = "Inspected the {0}"
        };
        /// <summary>
        /// Keywords has sixteen words: the ten in Plant plus six hazard words. Plant must stay
        /// declared above.
        /// </summary>
        static readonly WorkTask InspectHazard = new WorkTask
        {
            Id = "inspect-hazard", Label = "Safety inspection", Bar = "Checking for hazards",
            Keywords = Join(Plant, new[] { "extinguisher", "sprinkler", "vent", "barrel", "chemical", "gas" }),
            AnywhereInBuilding = true, Seconds = 7, PayFactor = 0.6f, CooldownMinutes = 360, MaxPerDay = 5,
            Done = "Signed off the {0} as safe"
        };
        /// <summary>
        /// Shares its Items and Other targets with CarryDelivery and RunTable.
        /// </summary>
        static readonly WorkTask LogShipment = new WorkTask
        {
            Id = "log-shipment", Label = "Log the shipment", Bar = "Checking the manifest",
            Targets = ActionTargets.Items | ActionTargets.Other,
            Keywords = new[] { "crate", "box", "pallet", "container", "barrel", "parcel", "package" },
            AnywhereInBuilding = true, Seconds = 6, PayFactor = 0.6f, CooldownMinutes = 360, MaxPerDay = 4,
            Done = "Logged a shipment"
        };
        /// <summary>
        /// Joins Paper and Computers into thirteen words. It depends on Computers from batch 3
        /// being declared higher in the file.
        /// </summary>
        static readonly WorkTask FileReport = new WorkTask
        {
            Id = "file-report", Label = "File a report", Bar = "Writing it up",
            Keywords = Join(Paper, Computers),
            Seconds = 8, PayFactor = 0.6f, CooldownMinutes = 180, MaxPerDay = 3,
            Done = "Filed a report"
        };
        /// <summary>
        /// Targets citizens with neither CustomersOnly nor StaffOnly set. Its 1440-minute cooldown
        /// is one day.
        /// </summary>
        static readonly WorkTask QuestionCitizen = new WorkTask
        {
            Id = "question-citizen", Label = "Question them", Bar = "Asking questions",
            Targets = ActionTargets.Citizens, AnywhereInCity = true,
            Seconds = 4, PayFactor = 0.3f, CooldownMinutes = 1440, MaxPerDay = 6,
            Done = "Questioned {0} – nothing to report"
        };

        /// <summary>
        /// Appends thirteen jobs in order.
        /// </summary>
        public static void AddBatch4(List<JobDef> jobs)
        {
            // Nurse, Medical Officer and Chief Medical Officer share TreatPatient.
            jobs.Add(new JobDef { Title = "Nurse", Category = "Medical", Presets = new[] { "Nurse" },
                Tasks = new[] { TreatPatient, RestockMeds, Clean } });
            jobs.Add(new JobDef { Title = "Medical Officer", Category = "Medical", Presets = new[] { "MedicalOfficer" },
                Tasks = new[] { TreatPatient, FileReport, RestockMeds } });
            jobs.Add(new JobDef { Title = "Chief Medical Officer", Category = "Medical",
                Presets = new[] { "ChiefMedicalOfficer" }, Tasks = new[] { TreatPatient, ReviewFiles, SignOff } });
            // Preset "ElGenRep" differs in form from the title.
            jobs.Add(new JobDef { Title = "El Gen Representative", Category = "Medical", Presets = new[] { "ElGenRep" },
                Tasks = new[] { PitchSync, WorkTill, SortPaperwork } });
            jobs.Add(new JobDef { Title = "El Gen Clinic Manager", Category = "Medical",
                Presets = new[] { "ElGenClinicManager" }, Tasks = new[] { StaffCheckIn, DoBooks, SignOff } });
            // Its perk text reflects InspectFloor's AnywhereInBuilding.
            jobs.Add(new JobDef { Title = "Foreman", Category = "Industrial", Presets = new[] { "Foreman" },
                Tasks = new[] { StaffCheckIn, InspectFloor, RunMachine },
                Perks = "Line inspections anywhere in the building" });
            jobs.Add(new JobDef { Title = "Floor Manager", Category = "Industrial", Presets = new[] { "FloorManager" },
                Tasks = new[] { InspectFloor, StaffCheckIn, SignOff } });
            // InspectHazard's AnywhereInBuilding backs this perk text.
            jobs.Add(new JobDef { Title = "Safety Officer", Category = "Industrial", Presets = new[] { "SafetyOfficer" },
                Tasks = new[] { InspectHazard, CheckAlarm, FileReport },
                Perks = "Safety inspections anywhere in the building" });
            jobs.Add(new JobDef { Title = "Shipping Manager", Category = "Industrial", Presets = new[] { "ShippingManager" },
                Tasks = new[] { LogShipment, AnswerPhone, SignOff } });
            // Two preset strings map to the same job, so Presets can hold more than one name.
            jobs.Add(new JobDef { Title = "R&D Manager", Category = "Industrial",
                Presets = new[] { "R&DManager", "RDManager" }, Tasks = new[] { RunLabTest, HoldMeeting, CrunchReport } });
            jobs.Add(new JobDef { Title = "Site Manager", Category = "Industrial", Presets = new[] { "SiteManager" },
                Tasks = new[] { InspectFloor, HoldMeeting, DoBooks } });
            // QuestionCitizen's AnywhereInCity backs this perk text.
            jobs.Add(new JobDef { Title = "Enforcer", Category = "Law", Presets = new[] { "Enforcer" },
                Tasks = new[] { QuestionCitizen, FileReport, WatchCameras },
                Perks = "Questions people anywhere in the city during the shift" });
            // Shares HoldMeeting, FileReport and SignOff with other manager jobs.
            jobs.Add(new JobDef { Title = "Enforcer Captain", Category = "Law", Presets = new[] { "EnforcerCaptain" },
                Tasks = new[] { HoldMeeting, FileReport, SignOff } });
        }

        // ---- Batch 5: crime + small owners ----

        static readonly string[] Takings = { "safe", "cash", "register", "till", "desk", "drawer", "cruncher" };

        /// <summary>
        /// MaxPerDay 1 and a twelve-hour cooldown. Five jobs list it: Debt Collector, Accountant
        /// (Loan Shark), Black Market Doctor, Black Market Trader and Gambling Den Owner.
        /// </summary>
        static readonly WorkTask CountTakings = new WorkTask
        {
            Id = "count-takings", Label = "Count the takings", Bar = "Counting cash",
            Keywords = Takings, Seconds = 8, PayFactor = 1.0f, CooldownMinutes = 720, MaxPerDay = 1,
            Done = "Counted the day's takings"
        };
        /// <summary>
        /// Listed by Black Market Trader and Weapons Dealer.
        /// </summary>
        static readonly WorkTask MakeDeal = new WorkTask
        {
            Id = "make-deal", Label = "Make a deal", Bar = "Haggling",
            Targets = ActionTargets.Citizens, CustomersOnly = true,
            Seconds = 5, PayFactor = 0.7f, CooldownMinutes = 720, MaxPerDay = 5,
            Done = "Made a deal with {0}"
        };
        /// <summary>
        /// Its 2880-minute cooldown is two days. AnywhereInCity backs the Debt Collector perk text.
        /// </summary>
        static readonly WorkTask CollectDebt = new WorkTask
        {
            Id = "collect-debt", Label = "Collect what they owe", Bar = "Leaning on them",
            Targets = ActionTargets.Citizens, CustomersOnly = true, AnywhereInCity = true,
            Seconds = 5, PayFactor = 0.6f, CooldownMinutes = 2880, MaxPerDay = 3,
            Done = "{0} paid up"
        };
        /// <summary>
        /// Uses the same keyword expression as DoBooks but a higher PayFactor of 1.2, the highest
        /// in the file.
        /// </summary>
        static readonly WorkTask CookBooks = new WorkTask
        {
            Id = "cook-books", Label = "Cook the books", Bar = "Moving numbers around",
            Keywords = Join(Paper, new[] { "safe", "computer", "cruncher" }),
            Seconds = 12, PayFactor = 1.2f, CooldownMinutes = 720, MaxPerDay = 1,
            Done = "The loan books look clean again"
        };
        /// <summary>
        /// Its "table" keyword is also in Surfaces and ClearTable.
        /// </summary>
        static readonly WorkTask RunTable = new WorkTask
        {
            Id = "run-table", Label = "Run the table", Bar = "Dealing",
            Targets = ActionTargets.Items | ActionTargets.Other,
            Keywords = new[] { "table", "card", "roulette", "slot", "dice", "poker", "gambling", "arcade" },
            Seconds = 6, PayFactor = 0.5f, CooldownMinutes = 60, MaxPerDay = 6,
            Done = "The house won a round"
        };
        /// <summary>
        /// AroundHome with a 10080-minute cooldown, which is 7 × 1440 = one week. That matches the
        /// Landlord perk text and the Done message.
        /// </summary>
        static readonly WorkTask CollectRent = new WorkTask
        {
            Id = "collect-rent", Label = "Collect the rent", Bar = "Knocking for rent",
            Targets = ActionTargets.Doors, AroundHome = true,
            Seconds = 4, PayFactor = 0.2f, CooldownMinutes = 10080, MaxPerDay = 4,
            Done = "Collected a week's rent"
        };
        /// <summary>
        /// PayFactor 0.1 is the lowest here. It combines Furniture targets with AroundHome.
        /// </summary>
        static readonly WorkTask LandlordRepair = new WorkTask
        {
            Id = "landlord-repair", Label = "Do a repair", Bar = "Fixing",
            Targets = ActionTargets.Furniture,
            Keywords = new[] { "light", "switch", "fuse", "breaker", "boiler", "radiator", "pipe" },
            AroundHome = true,
            Seconds = 7, PayFactor = 0.1f, CooldownMinutes = 1440, MaxPerDay = 3,
            Done = "Repaired the {0} – tenants are happy"
        };
        /// <summary>
        /// Citizens anywhere in the city, with a one-day cooldown and MaxPerDay 3.
        /// </summary>
        static readonly WorkTask StakeOut = new WorkTask
        {
            Id = "stake-out", Label = "Keep an eye on them", Bar = "Watching",
            Targets = ActionTargets.Citizens, AnywhereInCity = true,
            Seconds = 8, PayFactor = 0.5f, CooldownMinutes = 1440, MaxPerDay = 3,
            Done = "Noted {0}'s routine"
        };
        /// <summary>
        /// Furniture targets across the whole city via AnywhereInCity.
        /// </summary>
        static readonly WorkTask DeadDrop = new WorkTask
        {
            Id = "dead-drop", Label = "Check the dead drop", Bar = "Checking",
            Targets = ActionTargets.Furniture,
            Keywords = new[] { "bin", "trash", "mail", "letterbox", "vent" },
            AnywhereInCity = true,
            Seconds = 4, PayFactor = 0.6f, CooldownMinutes = 1440, MaxPerDay = 2,
            Done = "Picked up an envelope from the {0}"
        };

        /// <summary>
        /// Appends eight jobs in order.
        /// </summary>
        public static void AddBatch5(List<JobDef> jobs)
        {
            jobs.Add(new JobDef { Title = "Debt Collector", Category = "Criminal", Presets = new[] { "DebtCollector" },
                Tasks = new[] { CollectDebt, CountTakings, SortPaperwork },
                Perks = "Collects anywhere in the city during the shift" });
            jobs.Add(new JobDef { Title = "Accountant (Loan Shark)", Category = "Criminal",
                Presets = new[] { "CriminalAccountant" }, Tasks = new[] { CookBooks, CountTakings, CrunchReport } });
            jobs.Add(new JobDef { Title = "Black Market Doctor", Category = "Criminal",
                Presets = new[] { "BlackmarketDoctor" }, Tasks = new[] { TreatPatient, RestockMeds, CountTakings } });
            jobs.Add(new JobDef { Title = "Black Market Trader", Category = "Criminal",
                Presets = new[] { "BlackmarketTrader" }, Tasks = new[] { MakeDeal, Restock, CountTakings } });
            // The perk text is plain description; no workplace type is set here.
            jobs.Add(new JobDef { Title = "Weapons Dealer", Category = "Criminal", Presets = new[] { "WeaponsDealer" },
                Tasks = new[] { MakeDeal, Restock, WorkTill },
                Perks = "Works behind a shop front (e.g. a DIY company)" });
            jobs.Add(new JobDef { Title = "Gambling Den Owner", Category = "Owner", Presets = new[] { "GamblingDenOwner" },
                Tasks = new[] { RunTable, CountTakings, StaffCheckIn } });
            // Both tasks set AroundHome, as the perk text states.
            jobs.Add(new JobDef { Title = "Landlord", Category = "Owner", Presets = new[] { "SelfEmployedLandlord" },
                Tasks = new[] { CollectRent, LandlordRepair },
                Perks = "Works the building you live in: rent once a week per door" });
            // Both tasks use AnywhereInCity.
            jobs.Add(new JobDef { Title = "Hired Killer", Category = "Criminal", Presets = new[] { "HiredKiller" },
                Tasks = new[] { StakeOut, DeadDrop },
                Perks = "Non-violent: surveillance and dead drops only" });
        }

        // ---- Batch 6: idle / casual levels (no wage, anywhere) ----

        static readonly WorkTask OddJob = new WorkTask
        {
            Id = "odd-job", Label = "Offer to help out", Bar = "Helping out",
            Targets = ActionTargets.Citizens, CustomersOnly = true, AnywhereInCity = true,
            Seconds = 6, PayFactor = 0.5f, CooldownMinutes = 1440, MaxPerDay = 3,
            Done = "{0} paid you for an odd job"
        };
        /// <summary>
        /// PayFactor 0.15 is set even though the only jobs listing it are NoWage.
        /// </summary>
        static readonly WorkTask CollectCans = new WorkTask
        {
            Id = "collect-cans", Label = "Collect cans", Bar = "Rummaging",
            Keywords = new[] { "bin", "trash", "rubbish", "garbage", "dumpster", "skip" },
            AnywhereInCity = true, Seconds = 5, PayFactor = 0.15f, CooldownMinutes = 720, MaxPerDay = 5,
            Done = "Found a few cans worth some Crows"
        };
        /// <summary>
        /// Targets Items and Other with noticeboard-style keywords across the city.
        /// </summary>
        static readonly WorkTask JobHunt = new WorkTask
        {
            Id = "job-hunt", Label = "Look for work", Bar = "Reading the ads",
            Targets = ActionTargets.Items | ActionTargets.Other,
            Keywords = new[] { "newspaper", "news", "notice", "board", "poster", "noticeboard" },
            AnywhereInCity = true, Seconds = 5, PayFactor = 0.2f, CooldownMinutes = 720, MaxPerDay = 2,
            Done = "Found a day's casual work in the ads"
        };
        /// <summary>
        /// Citizens anywhere in the city, with no CustomersOnly or StaffOnly.
        /// </summary>
        static readonly WorkTask Gossip = new WorkTask
        {
            Id = "gossip", Label = "Have a chat", Bar = "Chatting",
            Targets = ActionTargets.Citizens, AnywhereInCity = true,
            Seconds = 5, PayFactor = 0.2f, CooldownMinutes = 1440, MaxPerDay = 3,
            Done = "{0} slipped you a few Crows for your trouble"
        };
        /// <summary>
        /// Like JobHunt, limits Targets to Items and Other across the city.
        /// </summary>
        static readonly WorkTask TendPlants = new WorkTask
        {
            Id = "tend-plants", Label = "Tend the plants", Bar = "Watering",
            Targets = ActionTargets.Items | ActionTargets.Other,
            Keywords = new[] { "plant", "pot", "flower", "planter", "tree" },
            AnywhereInCity = true, Seconds = 5, PayFactor = 0.2f, CooldownMinutes = 1440, MaxPerDay = 3,
            Done = "Watered the {0} – a neighbour tipped you"
        };

        /// <summary>
        /// Appends two jobs. They are the only ones in this class that set NoWage and AnyTime, and
        /// every task they list uses AnywhereInCity.
        /// </summary>
        public static void AddBatch6(List<JobDef> jobs)
        {
            // Category "None" is an ordinary string value, like the other categories.
            jobs.Add(new JobDef
            {
                Title = "Unemployed", Category = "None", Presets = new[] { "Unemployed" },
                NoWage = true, AnyTime = true,
                Tasks = new[] { OddJob, CollectCans, JobHunt },
                Perks = "No wage: odd jobs any time, anywhere"
            });
            // Both Retired tasks are also city-wide, with daily cooldowns.
            jobs.Add(new JobDef
            {
                Title = "Retired", Category = "None", Presets = new[] { "Retired" },
                NoWage = true, AnyTime = true,
                Tasks = new[] { Gossip, TendPlants },
                Perks = "No wage: small tips from the neighbourhood, any time"
            });
        }
    }
}
