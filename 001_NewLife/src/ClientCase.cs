/*
 * Plain settable properties that hold the state of one client case, with no logic, so any check on
 * these values must be done by the code that sets them.
 */
namespace NewLife
{
    public sealed class ClientCase
    {
        public int Reward { get; set; }
        public int Credit { get; set; }
        public long Deadline { get; set; }
        public bool OnBoard { get; set; }
        public bool SeenHome { get; set; }
        public bool SeenWork { get; set; }
        public int WrongGuesses { get; set; }
        public bool Extended { get; set; }
        public bool Regular { get; set; }
        public int Stolen { get; set; }
        public bool PetFollows { get; set; }
        /// <summary>
        /// String properties start as empty strings rather than null.
        /// </summary>
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string ClientName { get; set; } = "";
        /// <summary>
        /// Id properties start at -1 rather than 0, so an unset id can be told apart from id 0.
        /// </summary>
        public int TargetId { get; set; } = -1;
        public string TargetName { get; set; } = "";
        public int AddressId { get; set; } = -1;
        public string AddressName { get; set; } = "";
        /// <summary>
        /// A new case starts with Status "offer". Status is a free string, not an enum, so a
        /// misspelled value is not caught when compiling.
        /// </summary>
        public string Status { get; set; } = "offer";
        public int ClientId { get; set; } = -1;
        public int NoteId { get; set; } = -1;
        public string ItemPreset { get; set; } = "";
        public string ItemName { get; set; } = "";
        public int HomeId { get; set; } = -1;
        public string HomeName { get; set; } = "";
        public int WorkId { get; set; } = -1;
        public string WorkName { get; set; } = "";
        public int AssistantId { get; set; } = -1;
        public int KillerId { get; set; } = -1;
        public string BoardName { get; set; } = "";
        /// <summary>
        /// Starts at -1L, like the id fields, until a day is stored.
        /// </summary>
        public long CalledDay { get; set; } = -1L;
        public string OwnerKey { get; set; } = "";
        public string PetKind { get; set; } = "";
        public string PetName { get; set; } = "";
    }
}
