// Stand-in for the game's plain data classes and save data: the members the mods use, written from their callers.
using System;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public partial class Descriptors : Il2CppSystem.Object
{
    public Descriptors.BuildType build;
    public Color hairColour;
    public int heightCM;
    public Color skinColour;
    public enum BuildType { average }
}

public partial class GroupsController : Il2CppSystem.Object
{
    public partial class SocialGroup : Il2CppSystem.Object
    {
    }
}

public partial class ModSettingsData : Il2CppSystem.Object
{
    public ModSettingsData.ModSource modSource;
    public string name;
    public enum ModSource {  }
}

public partial class SceneRecorder : Il2CppSystem.Object
{
    public Interactable camera;
    public SceneRecorder(Interactable newCamera) { camera = newCamera; }
}

public partial class StateSaveData : Il2CppSystem.Object
{
    public string chosenMO;
    public List<MurderController.Murder> iaMurders = new();
    public List<Interactable> interactables = new();
    public List<MurderController.Murder> murders = new();
    public partial class MessageThreadSave : Il2CppSystem.Object
    {
        public List<int> cc = new();
        public List<string> messages = new();
        public DDSSaveClasses.TreeType msgType;
        public int participantA;
        public int participantB;
        public int participantC;
        public int participantD;
        public List<int> recievers = new();
        public List<int> senders = new();
        public int threadID;
        public float time;
        public List<float> timestamps = new();
        public string treeID;
    }
}

public partial class Strings : Il2CppSystem.Object
{
    public static LanguageConfigLoader.LocInput loadedLanguage;
    public static Dictionary<string, Dictionary<string, Strings.DisplayString>> stringTable = new();
    public static Dictionary<string, Dictionary<string, Strings.DisplayString>> stringTableENG = new();
    public static bool textFilesLoaded;
    [MethodImpl(MethodImplOptions.NoInlining)] public static string Get(string dictionary, string key, Strings.Casing casing = Strings.Casing.asIs, bool forceNoLink = false, bool isDialog = false, bool useGenderReference = false, Human genderReference = null) { if (stringTable != null && stringTable.TryGetValue(dictionary, out var d) && d.TryGetValue(key, out var s)) return s.displayStr; return key; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void LoadTextFiles() { stringTable = StandInCity.TextFiles(); stringTableENG = StandInCity.TextFiles(); textFilesLoaded = true; }
    public enum Casing { asIs }
    public partial class DisplayString : Il2CppSystem.Object
    {
        public string alternateStr;
        public string displayStr;
    }
}
