// Stand-in for the game's main menu as a Unity UI hierarchy: a panel per menu component (title, scroll content, button
// area), the main page's buttons, and the Settings, Graphics and Game pages with the rows they are made of.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Boot's main menu: the panels MainMenuController lists as its components, built once.</summary>
internal static class StandInMenu
{
    internal static void Build(MainMenuController mm)
    {
        // The menu over the game's screen; in a game it shows while the menu is open.
        RectTransform canvas = Ui("MenuCanvas", null);
        Canvas over = canvas.gameObject.AddComponent<Canvas>();
        over.renderMode = RenderMode.ScreenSpaceOverlay; over.sortingOrder = 1000;
        mm.mouseOverText = Text("MouseOverText", canvas, "");
        foreach (MainMenuController.Component c in Enum.GetValues(typeof(MainMenuController.Component)))
        {
            RectTransform panel = Ui(c.ToString(), canvas, new Vector2(1200f, 800f));
            panel.gameObject.SetActive(false);   // on screen when it is the menu's page
            Text("PanelTitle", Ui("Header", panel), c.ToString());
            RectTransform scroll = Ui("Scroll View", Ui("Components", panel));
            scroll.gameObject.AddComponent<ScrollRect>();
            RectTransform content = Ui("Content", Ui("Viewport", scroll));
            RectTransform area = Ui("ButtonArea", panel);
            area.anchoredPosition = new Vector2(-400f, 0f);   // the buttons on the left, the page's list beside them
            switch (c)
            {
                case MainMenuController.Component.Pages:
                    Button("SaveGame", area, "Save Game").button.onClick.AddListener((Action)Save);
                    mm.loadGameButton = Button("LoadGame", area, "Load Game");
                    mm.loadGameButton.button.onClick.AddListener((Action)(() => Saves(mm, content)));
                    mm.modsButton = Button("Mods", area, "Mods");
                    mm.helpButton = Button("Help", area, "Help");
                    break;
                case MainMenuController.Component.Settings:
                    Button("Graphics", area, "Graphics");
                    Button("Streaming", area, "Streaming");
                    break;
                case MainMenuController.Component.DisplayContent:
                    Toggle("VsyncToggle", content, "V-Sync", "vsync");
                    Slider("FrameCapSlider", content, "Frame Cap", "frameCap");
                    break;
                case MainMenuController.Component.GameMenu:
                    Dropdown("GameDifficultyDropdown", content, "Difficulty", "gameDifficulty");
                    break;
            }
            if (c != MainMenuController.Component.Pages) Button("Back", area, "Back");
            MainMenuController.MenuComponent mc = new MainMenuController.MenuComponent { component = c, rect = panel, onscreenAnchoredPosition = panel.anchoredPosition };
            foreach (ButtonController b in panel.GetComponentsInChildren<ButtonController>(true)) mc.buttons.Add(b);
            mm.components.Add(mc);
        }
    }

    // Save Game: the game as it stands, in the save folder under the city's name.
    private static void Save()
    {
        string dir = System.IO.Path.Combine(Application.persistentDataPath, "Save");
        System.IO.Directory.CreateDirectory(dir);
        new GameObject("Saver").AddComponent<SaveStateController>().CaptureSaveStateAsync(System.IO.Path.Combine(dir, CityData.Instance.cityName + ".sod"));
    }

    // Load Game: the saves listed on the page, an entry each; a click on one loads it.
    private static void Saves(MainMenuController mm, Transform list)
    {
        for (int i = list.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(list.GetChild(i).gameObject);
        System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(System.IO.Path.Combine(Application.persistentDataPath, "Save"));
        if (!dir.Exists) return;
        foreach (System.IO.FileInfo f in dir.GetFiles("*.sod"))
        {
            ButtonController b = Button(f.Name, list, System.IO.Path.GetFileNameWithoutExtension(f.Name));
            SaveGameEntryController entry = b.gameObject.AddComponent<SaveGameEntryController>();
            entry.info = f;
            b.button.onClick.AddListener((Action)(() =>
            {
                mm.selectedSave = entry;
                RestartSafeController.Instance.saveStateFileInfo = entry.info;
                mm.SetMenuComponent(MainMenuController.Component.City);
                CityConstructor.Instance.saveState = new StateSaveData();
                CityConstructor.Instance.StartLoading();
            }));
        }
    }

    private static RectTransform Ui(string name, Transform parent, Vector2 size = default)
    {
        GameObject go = new GameObject(name);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        if (size != default) rt.sizeDelta = size;
        return rt;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        TextMeshProUGUI t = Ui(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    internal static ButtonController Button(string name, Transform parent, string label)
    {
        RectTransform rt = Ui(name, parent, new Vector2(400f, 64f));
        ButtonController bc = rt.gameObject.AddComponent<ButtonController>();
        bc.button = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
        bc.text = Text("Text", rt, label);
        bc.interactable = true;
        bc.useGenericAudioSounds = true;
        return bc;
    }

    // A settings row: the label on the left, the control beside it.
    private static RectTransform Row(string name, Transform parent) => Ui(name, parent, new Vector2(1155f, 64f));

    private static void Toggle(string name, Transform parent, string label, string id)
    {
        RectTransform row = Row(name, parent);
        row.gameObject.AddComponent<ToggleController>().playerPrefsID = id;
        Text("LabelText", row, label);
        RectTransform area = Ui("ButtonArea", row);
        Button("ToggleOnButton", area, "On");
        Button("ToggleOffButton", area, "Off");
    }

    private static void Slider(string name, Transform parent, string label, string id)
    {
        RectTransform row = Row(name, parent);
        SliderController sc = row.gameObject.AddComponent<SliderController>();
        sc.playerPrefsID = id;
        sc.labelDictRef = label;
        sc.displayValue = true;
        sc.label = Text("LabelText", row, label);
        sc.slider = Ui("Slider", row).gameObject.AddComponent<Slider>();
    }

    private static void Dropdown(string name, Transform parent, string label, string id)
    {
        RectTransform row = Row(name, parent);
        DropdownController dc = row.gameObject.AddComponent<DropdownController>();
        dc.playerPrefsID = id;
        Text("LabelText", row, label);
        dc.dropdown = Ui("Dropdown", row).gameObject.AddComponent<TMP_Dropdown>();
    }
}
