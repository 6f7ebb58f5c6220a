using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx;
using SodApi;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // Protects the days of a co-op save if the folder is lost on a joiner's computer: the host holds a copy of every joiners life, home and business.
    private void DeclareClientBackup()
    {
        _playerSaves = Mod.Net.Map<string, PlayerSave>("player-saves", true).Validate((from, change, key, value) => key == KeyOf(from));
        _life.Client(); _start.Client();
        if (_officeSlot != null) _officeSlot.Client(); if (_biz != null) _biz.Client();
        if (_romance != null) _romance.Client();
        if (_memory != null) _memory.Client(); if (_cams != null) _cams.Client();
        if (_pet != null) _pet.Client(); if (_pets != null) _pets.Client(); if (_petFurn != null) _petFurn.Client();
        if (_together != null) _together.Client(); if (_marriage != null) _marriage.Client();
        WatchLateLoad(_life); WatchLateLoad(_start); WatchLateLoad(_officeSlot); WatchLateLoad(_biz);
        WatchLateLoad(_romance); WatchLateLoad(_memory); WatchLateLoad(_cams);
        WatchLateLoad(_pet); WatchLateLoad(_pets); WatchLateLoad(_petFurn);
        int sinceFull = 0;
        WhenDataReady("keys and home", RestoreAccess);
        Mod.Ticks.Every(20, "co-op backup", () =>
        { if (!_backupDirty && ++sinceFull >= 30) { sinceFull = 0; _backupDirty = true; } BackUpToHost(); });
        Sod.Game.WorldReady += _ => { _backupDirty = true; _restoreChecked = false; };
        WhenDataReady("joiner backup", RestoreFromHost);
        Sod.Game.WorldUnloaded += _ => _backupDirty = false;
    }

    private void BackUpToHost()
    {
        _backupDirty = false;
        if (!Sod.Session.IsClient || !Sod.Game.IsWorldReady || !_restoreChecked) return;
        try
        {
            _playerSaves[MyKey] = new PlayerSave { Life = _life.Value, Start = _start.Value, Office = _officeSlot?.Value, Business = _biz?.Value,
                Romance = _romance?.Value, Lives = _memory?.Value, Cameras = _cams?.Value, Pets = _pets?.Value, PetFurniture = _petFurn?.Value,
                SavedDay = Sod.Time.Now.DayIndex,
                // The money and the social credit are world values; -1 marks them as not loaded,
                // so a brief loading screen cannot wipe the players standing.
                Money = Sod.Player.IsReady ? Sod.Player.Money : -1,
                SocialCredit = GameplayController.Instance != null ? GameplayController.Instance.socialCredit : -1 };
        }
        catch (System.Exception x) { Mod.Log.Warning("Co-op backup: " + x.Message); }
    }

    // Only when this player has no data of their own on this computer (moved folder, new install) is the copy from
    // the host put back; a save that is already whole is never touched.
    private void RestoreFromHost()
    {
        if (_restoreChecked || !Sod.Game.IsWorldReady) return;
        try
        {
            if (!Sod.Session.IsClient) return;   // nothing to restore; the check is done (finally)
            if (_start.Value.Path.Length > 0 || L.IsActive) { Mod.Log.Info("Co-op restore: your own save data is here – nothing to restore"); return; }
            if (_playerSaves == null || !_playerSaves.TryGetValue(MyKey, out var save) || save == null || ((save.Start?.Path ?? "").Length == 0 && save.Life?.IsActive != true))
            { Mod.Log.Info("Co-op restore: no copy of your data in the host's save – a new start"); return; }
            if (save.Life != null) _life.Value = save.Life;
            if (save.Start != null) _start.Value = save.Start;
            if (save.Office != null && _officeSlot != null) _officeSlot.Value = save.Office;
            if (save.Business != null && _biz != null) _biz.Value = save.Business;
            if (save.Romance != null && _romance != null) _romance.Value = save.Romance;
            if (save.Lives != null && _memory != null) _memory.Value = save.Lives;
            if (save.Cameras != null && _cams != null) _cams.Value = save.Cameras;
            if (save.Pets != null && _pets != null) _pets.Value = save.Pets;
            else if (save.Pet != null && _pet != null) _pet.Value = save.Pet;   // old copies, from before many animals
            if (save.PetFurniture != null && _petFurn != null) _petFurn.Value = save.PetFurniture;
            if (save.Money >= 0 && Sod.Player.IsReady && Sod.Player.Money < save.Money) Sod.Player.SetMoney(save.Money);
            try { var gp = GameplayController.Instance; if (save.SocialCredit >= 0 && gp != null && gp.socialCredit < save.SocialCredit) gp.SetSocialCredit(save.SocialCredit); } catch { }
            Mod.Log.Info($"Co-op restore: your data came back from the host's save (start '{_start.Value.Path}', life {(L.IsActive ? L.Name : "-")}, kept on day {save.SavedDay})");
            RunDataReady();   // what waits for the data runs again with the restored values
            Sod.Hud.Notify(Lang.T("Your life was restored from the host's save."));
        }
        catch (System.Exception x) { Mod.Log.Warning("Co-op restore: " + x.Message); }
        finally { _restoreChecked = true; _backupDirty = true; }
    }

    // All your places: keys for them all, and the house door code, when this computer has the world and your data loaded.
    private void RestoreAccess()
    {
        if (!Sod.Game.IsWorldReady) return;
        var homes = new List<AddressRef>();
        try
        {
            var s = _start.Value;
            if (s.DetectiveHome.IsValid) homes.Add(s.DetectiveHome);
            if (s.OwnLife?.Home.IsValid == true) homes.Add(s.OwnLife.Home);
            if (L.IsActive) { if (L.Home.IsValid) homes.Add(L.Home); if (L.Work.IsValid) homes.Add(L.Work); }
            if (HasOffice) homes.Add(_office.Value.Unit);
            if (HasBusiness) { homes.Add(B.Unit); if (B.CompanyId >= 0) foreach (var a in Sod.World.Addresses) { try { if (a?.company != null && a.company!.companyID == B.CompanyId) homes.Add(a); } catch { } } }
            int id = 0;
            foreach (var a in homes.Where(a => a.IsValid).Distinct())
            {
                try { Sod.Player.AddKey(a); Sod.Player.AddPasscode(a); id++; } catch { }
            }
            var house = s.Path == "detective" ? s.DetectiveHome : s.Path == "own" ? (L.IsActive && L.Own ? L.Home : (s.OwnLife?.Home ?? default(AddressRef))) : default(AddressRef);
            if (house.IsValid && Player.Instance != null && ((Human)Player.Instance).home == null) MakePlayerHome(house);
            if (id > 0) Mod.Log.Info($"Access: keys and codes for {id} place(s) of yours");
        }
        catch (System.Exception x) { Mod.Log.Warning("Access: " + x.Message); }
    }

    private bool SharedAgency => _coopMode != null && _coopMode.Value == CoopMode.SharedAgency && Sod.Session.IsMultiplayer;
    private bool AgencyRunsHere => !SharedAgency || Sod.Session.IsAuthority;
    private static bool SpawnsHere => Sod.Session.IsAuthority;   // day clock, rumours, shop aisles, story events: only where the world is run

    private static string KeyOf(PlayerRef p) { try { var k = Sod.Net.Peer(p).PlayerKey; return string.IsNullOrEmpty(k) ? ("player-" + p.Id) : k; } catch { return "player-" + p.Id; } }
    private static string MyKey => KeyOf(Sod.Session.LocalPlayer);

    private void DeclareCoop()
    {
        _players = Mod.Net.Map<string, CoopPlayer>("players")
            .Validate((from, change, key, value) => key == KeyOf(from));
        _players.Changed += _ => OnPlayersChanged();
        _share = Mod.Net.Message<MoneyShare>("money-share").Validate((from, m) => m != null && Math.Abs(m.Amount) <= 1000000)
            .Handle((from, m) =>
            {
                int n = Math.Max(1, Sod.Session.PlayerCount);
                int each = m.Amount / n;                     // every player gets their share on their own game
                if (each == 0 || !Sod.Player.IsReady) return;
                OwnMoney(each, false);
                Sod.Hud.Notify(Lang.F($"{(each > 0 ? "+" : "")}{each} Crows – your share ({m.Why})."), each > 0 ? NotifyStyle.Positive : NotifyStyle.Normal);
            });
        _unlockDoor = Mod.Net.Command<DoorRef>("unlock-office-door").Validate((from, door) => door.IsValid)
            .Handle((from, door) => { try { Sod.World.UnlockDoor(door); } catch (Exception x) { Mod.Log.Info("Co-op: door unlock: " + x.Message); } });
        Mod.Ticks.Every(3, Lang.T("co-op publish"), PublishMe);
        Sod.Game.WorldUnloaded += _ => { _lastPublished = ""; _hiddenForOthers.Clear(); };
        _coopMode.OnChanged(_ => { Mod.Log.Info($"Co-op: mode {_coopMode.Value}"); RefreshAfterOfficeChange(); });
    }

    // What one player claims is theirs – their avatar, places, staff and dates – is announced to the other players,
    // so it counts as theirs everywhere, not just on the game it was set up on.
    private void PublishMe()
    {
        if (!Sod.Session.IsMultiplayer || !Sod.Player.IsReady || !Sod.Net.IsSynced) return;
        try
        {
            string me = Sod.Session.LocalPlayer.Name ?? "";
            int myHome = L.IsActive && !L.Own ? L.Target.Id : -1;
            int home = OwnHomeId, work = OwnWorkId, company = OwnCompanyId;
            int myOffice = HasOffice ? _office.Value.Unit.Id : -1;
            int[] keep = PerkAddressIds.Concat(OwnedBranchId >= 0 ? new[] { OwnedBranchId } : Array.Empty<int>()).Concat(TogetherPlaces()).ToArray();
            var people = ((!HasOffice || SharedAgency) ? Array.Empty<int>() : _office.Value.Staff.Select(s => s.CitizenId))
                .Concat(!HasBusiness ? Array.Empty<int>() : B.Staff.Select(w => w.CitizenId))
                .Concat(HasBranch && Br.ManagerId >= 0 ? new[] { Br.ManagerId } : Array.Empty<int>()).ToArray();
            var mine = new CoopPlayer(me, myHome, home, work, company, myOffice, keep, people, OwnedBusinessId,
                new[] { R.DateWith, PartnerRef.IsValid ? PartnerRef.Id : -1 }.Where(i => i >= 0).Distinct().ToArray(), R.PlayerPartnerKey ?? "");
            var key = JsonSerializer.Serialize(mine);
            if (key == _lastPublished) return;       // both games run every player; only changes are worth sending
            _lastPublished = key;
            _players[MyKey] = mine;
            Mod.Log.Info("Co-op: published " + key);
        }
        catch (Exception x) { Mod.Log.Info("Co-op: publish: " + x.Message); }
    }

    private IEnumerable<KeyValuePair<string, CoopPlayer>> Others()
    {
        string me = MyKey;
        foreach (var kv in _players) if (kv.Key != me && kv.Value != null) yield return kv;
    }

    // The name of the other player whose avatar, staff or date this citizen is, or null.
    private string ClaimedByOther(int citizenId)
    {
        if (!Sod.Session.IsMultiplayer || citizenId < 0) return null;
        foreach (var kv in Others()) if (kv.Value.Identity == citizenId
            || ((kv.Value.Staff ?? Array.Empty<int>()).Contains(citizenId)) || ((kv.Value.Dating ?? Array.Empty<int>()).Contains(citizenId))) return kv.Value.Name;
        return null;
    }

    // The name of the other player whose office, business or kept place this address is, or null.
    private string OfficeOfOther(int addressId)
    {
        if (!Sod.Session.IsMultiplayer || addressId < 0) return null;
        foreach (var kv in Others()) if (kv.Value.Office == addressId || kv.Value.Business == addressId || ((kv.Value.Perks ?? Array.Empty<int>()).Contains(addressId))) return kv.Value.Name;
        return null;
    }

    // Whether the avatar held by this player owns this place – the place, or a company the avatar stands behind.
    private bool AvatarOwnsPlace(Human h, NewAddress a)
    {
        if (h == null || a == null || !Sod.Session.IsMultiplayer || _players == null || _players.Count == 0) return false;
        try
        {
            var owner = Sod.Session.PlayerOf(h); if (!owner.IsValid || owner.IsLocal) return false;
            if (!_players.TryGetValue(KeyOf(owner), out var cp) || cp == null) return false;
            int id = a.id;
            if (id == cp.Home || id == cp.Work || id == cp.Office || id == cp.Business || (cp.Perks ?? Array.Empty<int>()).Contains(id)) return true;
            if (cp.Company >= 0 && a.company != null && a.company!.companyID == cp.Company) return true;   // a branch the avatar runs behind the counter
            // The partner who lives with the owner may open their own front door, so there is no second knock at home.
            string pk = cp.PartnerKey ?? ""; if (pk.Length == 0) return false;
            if (pk == MyKey) return R.PlayerPartnerKey == KeyOf(owner) && id == OwnHomeId;
            return _players.TryGetValue(pk, out var other) && other != null && other.PartnerKey == KeyOf(owner) && id == other.Home;
        }
        catch { return false; }
    }

    // Every game hides the citizens other players have taken as their avatar, and shows them again once they are let go.
    private void OnPlayersChanged()
    {
        try
        {
            var now = new HashSet<int>(Others().Select(kv => kv.Value.Identity).Where(id => id >= 0));
            foreach (int id in now.Where(i => !_hiddenForOthers.Contains(i))) { HideOriginal((CitizenRef)id, true); _hiddenForOthers.Add(id); }
            foreach (int id in _hiddenForOthers.Where(i => !now.Contains(i)).ToList()) { HideOriginal((CitizenRef)id, false); _hiddenForOthers.Remove(id); }
        }
        catch (Exception x) { Mod.Log.Info("Co-op: identities: " + x.Message); }
    }

    // In a shared agency what is earned is divided evenly between everyone in the game – each
    // player gets their part on their own game.
    private void AgencyMoney(int amount, string why)
    {
        if (amount == 0) return;
        if (SharedAgency && Sod.Session.PlayerCount > 1) _share.ToAll(new MoneyShare(amount, why));
        else OwnMoney(amount, false);
    }

    private void AgencyNotify(string text, NotifyStyle style = NotifyStyle.Normal)
    {
        if (SharedAgency) Sod.Hud.Notify(text, style, Audience.All); else Sod.Hud.Notify(text, style);
    }

    // A client asks the host to unlock the door on its game too.
    private void ShareDoorUnlock(DoorRef door) { if (Sod.Session.IsMultiplayer && !Sod.Session.IsAuthority) _unlockDoor.Send(door); }

    // After the co-op mode changes, the office is set up anew.
    private void RefreshAfterOfficeChange()
    {
        try
        {
            SyncOffice();
            if (!HasOffice) return;
            ApplyOfficeName();
            ApplyUnitKind();
            RefreshTitles();
            _computersDone = false;
            RefreshPanel();
        }
        catch (Exception x) { Mod.Log.Info("Co-op: refresh: " + x.Message); }
    }

    private string DumpCoop()
    {
        var sb = new System.Text.StringBuilder("== Co-op\n");
        try
        {
            sb.AppendLine($"  role {Sod.Session.Role}, players {Sod.Session.PlayerCount}, mode {_coopMode?.Value}, shared agency {SharedAgency}, synced {Sod.Net.IsSynced}, " +
                $"net enabled {Mod.Net.IsEnabled} {Mod.Net.DisabledReason}");
            sb.AppendLine($"  me {MyKey}: {_lastPublished}");
            if (_players != null) foreach (var kv in _players) sb.AppendLine($"  {kv.Key}: {JsonSerializer.Serialize(kv.Value)}");
        }
        catch (Exception x) { sb.AppendLine("  <" + x.Message + ">"); }
        return sb.ToString();
    }
}
