/*
 * Adds work to the played life: the jobs from the catalog batches are matched to the life's job
 * title, and each distinct task becomes a timed action in the world. Each action is offered only
 * at the right place, on the right kind of target, during the shift, off cooldown and under its
 * daily cap. Finishing a task pays a share of the hourly wage and writes the cooldown and daily
 * counts into the life state through _life.Update. NewWorkDay clears those counts. Other helpers
 * give request notes the job-note paint, decide whether the player is at work, and build
 * diagnostic and title-lookup output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using SodApi;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // the paint of a real job note, looked up at most every 20 seconds until found
    private Material? JobNoteMaterial()
    {
        // Once a material has been found it is cached, and the search below never runs again.
        if (_jobNoteMaterial != null)
            return _jobNoteMaterial;
        // A search ran less than 20 seconds ago (unscaled real time), so this returns null without
        // looking.
        if (UnityEngine.Time.realtimeSinceStartup - _jobNoteSearchAt < 20f)
            return null;
        // The timestamp is set before searching, so a search that fails or throws also waits the
        // full 20 seconds before the next try.
        _jobNoteSearchAt = UnityEngine.Time.realtimeSinceStartup;
        try
        {
            // The first source is a live JobNote interactable whose spawned object already has a
            // MeshRenderer with a shared material.
            foreach (Interactable found in Sod.World.FindInteractables("JobNote"))
            {
                InteractableRef note = ToRef(found);
                var spawned = Native.Get(note.Native, "spawnedObject") as GameObject;
                MeshRenderer? renderer = spawned != null ? spawned.GetComponentInChildren<MeshRenderer>() : null;
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    _jobNoteMaterial = renderer.sharedMaterial;
                    Mod.Log.Info("Clients: job-note paint '" + _jobNoteMaterial.name + "' from a job note in the city");
                    return _jobNoteMaterial;
                }
            }

            // The second source is every loaded material: the exact name is preferred, then any
            // name with the same prefix.
            List<Material> all = Resources.FindObjectsOfTypeAll<Material>().Where(m => m != null).ToList();
            _jobNoteMaterial = all.FirstOrDefault(m => m.name == "NoticeBoardNote1")
                ?? all.FirstOrDefault(m => m.name.StartsWith("NoticeBoardNote"));
            if (_jobNoteMaterial != null)
            {
                Mod.Log.Info("Clients: job-note paint '" + _jobNoteMaterial.name + "' found among the game's materials");
                return _jobNoteMaterial;
            }

            // The last source is names containing "job" or "notice" in any case. Up to 20 distinct
            // names are kept in _jobNoteInfo for DumpJobNoteLook, and the first that also contains
            // "note" or "advert" is used.
            List<Material> named = all.Where(m => m.name.IndexOf("job", StringComparison.OrdinalIgnoreCase) >= 0
                                               || m.name.IndexOf("notice", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            _jobNoteInfo.Clear();
            _jobNoteInfo.AppendLine("  materials with 'job': " + string.Join(", ", named.Select(m => m.name).Distinct().Take(20)));
            _jobNoteMaterial = named.FirstOrDefault(m => m.name.IndexOf("note", StringComparison.OrdinalIgnoreCase) >= 0
                                                      || m.name.IndexOf("advert", StringComparison.OrdinalIgnoreCase) >= 0);
            if (_jobNoteMaterial != null)
                Mod.Log.Info("Clients: job-note paint '" + _jobNoteMaterial.name + "' found by name");
        }
        catch (Exception e)
        {
            // The error is only logged, and the cached value, possibly still null, is returned
            // below.
            Mod.Log.Info("Clients: job-note paint: " + e.Message);
        }
        return _jobNoteMaterial;
    }

    /// <summary>
    /// Does nothing until both a paint and a spawned object exist. Because of that, LayFlatOnBoard
    /// is reached only for notes that were actually repainted, and inactive child renderers are
    /// repainted too.
    /// </summary>
    private void PaintJobNote(object note)
    {
        try
        {
            Material? paint = JobNoteMaterial();
            var go = Native.Get(note, "spawnedObject") as GameObject;
            if (paint == null || go == null)
                return;
            foreach (MeshRenderer renderer in go.GetComponentsInChildren<MeshRenderer>(true))
                renderer.sharedMaterial = paint;
            LayFlatOnBoard(go);
        }
        catch (Exception e)
        {
            Mod.Log.Info("Clients: painting a job note: " + e.Message);
        }
    }

    // a note standing edge-on to the board it was pinned to is turned to lie flat against it
    private void LayFlatOnBoard(GameObject go)
    {
        // The HashSet holds instance IDs, so each object gets exactly one attempt, including
        // attempts that find no board or throw.
        if (go == null || !_notesLaidFlat.Add(go.GetInstanceID()))
            return;
        try
        {
            MeshFilter filter = go.GetComponentInChildren<MeshFilter>(true);
            if (filter == null || filter.sharedMesh == null)
                return;
            Transform tr = filter.transform;
            // The world-space size is the mesh bounds scaled by lossyScale. Abs below removes the
            // sign that a mirrored scale would give.
            Vector3 size = Vector3.Scale(filter.sharedMesh.bounds.size, tr.lossyScale);
            Vector3[] axes = { tr.right, tr.up, tr.forward };
            float[] extent = { Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z) };
            // The thin axis is the one with the smallest extent, and ties go to the earlier axis.
            // For example, extents (0.3, 0.4, 0.01) give 2 (forward), and (0.01, 0.3, 0.4) give 0
            // (right).
            int thin = extent[0] <= extent[1] && extent[0] <= extent[2] ? 0 : extent[1] <= extent[2] ? 1 : 2;
            Vector3 facing = axes[thin].normalized;
            Vector3 centre = tr.TransformPoint(filter.sharedMesh.bounds.center);

            RaycastHit best = default;
            bool found = false;
            // Rays go both ways along the two wide axes, up to 0.6 units, on all layers, ignoring
            // triggers and the note's own colliders. Only the nearest hit is kept, because a board
            // behind an edge-on note lies along one of those axes.
            for (int n = 0; n < 3; n++)
            {
                if (n == thin)
                    continue;
                foreach (Vector3 dir in new[] { axes[n].normalized, -axes[n].normalized })
                {
                    if (Physics.Raycast(centre, dir, out RaycastHit hit, 0.6f, -1, QueryTriggerInteraction.Ignore)
                        && !hit.transform.IsChildOf(go.transform)
                        && (!found || hit.distance < best.distance))
                    {
                        best = hit;
                        found = true;
                    }
                }
            }

            // If the nearest surface's normal is already within about 37 degrees of the thin axis
            // (|dot| > 0.8), the note counts as flat and is left alone.
            if (found && Mathf.Abs(Vector3.Dot(facing, best.normal)) > 0.8f)
                return;
            if (!found)
            {
                Mod.Log.Info($"Clients: request note {go.name} – no board found behind it (size {size}), left as it is");
                return;
            }

            Vector3 boardNormal = best.normal.normalized;
            // The rotation is pre-multiplied, so it turns the note in world space and brings its
            // thin axis onto the board normal.
            go.transform.rotation = Quaternion.FromToRotation(facing, boardNormal) * go.transform.rotation;
            // The mesh centre is measured again after rotating, then the object is shifted so the
            // centre sits half its thickness plus 0.004 off the hit point. For example, a
            // thickness of 0.01 puts the centre 0.009 from the surface.
            Vector3 moved = tr.TransformPoint(filter.sharedMesh.bounds.center);
            go.transform.position += best.point + boardNormal * (extent[thin] * 0.5f + 0.004f) - moved;
            Mod.Log.Info($"Clients: request note laid flat on {best.transform.name} (was edge-on, size {size})");
        }
        catch (Exception e)
        {
            Mod.Log.Info("Clients: laying a note flat: " + e.Message);
        }
    }

    private string DumpJobNoteLook()
    {
        // A null _jobNoteInfo adds nothing after the paint line.
        return "== Job-note look\n  paint: " + (_jobNoteMaterial != null ? _jobNoteMaterial.name : "<not found>") + "\n" + _jobNoteInfo?.ToString();
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Night-Guard 2" becomes "nightguard2" and null
    /// becomes "".
    /// </summary>
    private static string Norm(string s)
    {
        return new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Null both when no life is active and when the life's title has no catalog entry.
    /// </summary>
    private JobDef? CurrentJob => L.IsActive ? FindJob(L.JobTitle) : null;

    /// <summary>
    /// Empty, "unemployed" and "retired" (compared after Norm) are unpaid. Titles missing from the
    /// catalog count as paid, and catalog jobs are paid unless marked NoWage.
    /// </summary>
    internal static bool IsPaidJob(string title)
    {
        if (string.IsNullOrEmpty(title) || Norm(title) == "unemployed" || Norm(title) == "retired")
            return false;
        JobDef? job = FindJob(title);
        return job == null || !job.NoWage;
    }

    /// <summary>
    /// Returns the first JobDef in catalog order with any preset equal after Norm, so "Bar Staff"
    /// matches a preset "barstaff". A title that normalises to nothing returns null.
    /// </summary>
    private static JobDef? FindJob(string preset)
    {
        string n = Norm(preset);
        if (n.Length == 0)
            return null;
        return Jobs.FirstOrDefault(j => j.Presets.Any(p => Norm(p) == n));
    }

    private void DeclareJobs()
    {
        // The batch order fixes the order of Jobs, and with it which job FindJob returns when two
        // jobs share a preset.
        JobCatalog.AddBatch1(Jobs);
        JobCatalog.AddBatch2(Jobs);
        JobCatalog.AddBatch3(Jobs);
        JobCatalog.AddBatch4(Jobs);
        JobCatalog.AddBatch5(Jobs);
        JobCatalog.AddBatch6(Jobs);

        // Tasks shared between jobs are registered once per Id, and the first WorkTask declared
        // with that Id is the one bound to the action.
        foreach (WorkTask t in Jobs.SelectMany(j => j.Tasks))
        {
            if (_tasks.ContainsKey(t.Id))
                continue;
            _tasks[t.Id] = t;
            // The action appears only where Offers allows. It is then blocked with a message
            // outside the shift (unless the job is AnyTime), while this target is on cooldown, or
            // once today's count reaches MaxPerDay. It runs for t.Seconds and pays through Finish.
            _taskActions[t.Id] = Sod.Content.Action("job-" + t.Id, Lang.TL(t.Label))
                .Targets(t.Targets)
                .Priority(5)
                .When(target => Offers(t, target))
                .Require(target => IsShiftNow() || (CurrentJob?.AnyTime ?? false),
                    new LocalizedText(Lang.T("Not your shift")))
                .Require(target => !OnCooldown(t, target),
                    new LocalizedText(Lang.T("Already done – come back later")))
                .Require(target => DoneToday(t) < t.MaxPerDay,
                    new LocalizedText(Lang.T("That's enough of this for today")))
                .Long(t.Seconds, Lang.TL(t.Bar))
                .OnCompleted(ctx => Finish(t, ctx));
        }
        Mod.Log.Info($"Jobs: {Jobs.Count} jobs with {_tasks.Count} different tasks");
    }

    /// <summary>
    /// The current job must contain the task, then the target must be in the right place and be the
    /// right kind of target.
    /// </summary>
    private bool Offers(WorkTask t, ActionTarget target)
    {
        JobDef? job = CurrentJob;
        if (job == null || !job.Tasks.Contains(t))
            return false;

        // Home tasks accept only targets in the same building as the life's home.
        if (t.AroundHome)
        {
            if (!L.Home.IsValid || !target.Address.IsValid || target.Address.Building != L.Home.Building)
                return false;
        }
        else
        {
            // Without AnywhereInCity a task needs a valid work address. The target must then be at
            // that exact address, at an address of the employer company, or, for building-wide
            // tasks, in the same building.
            if (!t.AnywhereInCity && !L.Work.IsValid)
                return false;
            bool inPlace = t.AnywhereInCity
                           || target.Address == L.Work
                           || IsEmployerAddress(target.Address)
                           || (t.AnywhereInBuilding && target.Address.IsValid && target.Address.Building == L.Work.Building);
            if (!inPlace)
                return false;
        }

        // Citizen tasks never target L.Target. CustomersOnly rejects people whose workplace is the
        // life's work address, and StaffOnly requires it; a citizen without a native object fails
        // either check.
        if (t.Targets == ActionTargets.Citizens)
        {
            if (!target.Citizen.IsValid || target.Citizen == L.Target)
                return false;
            if (t.CustomersOnly)
            {
                Human human = target.Citizen.Native;
                if (human == null || human.Workplace() == L.Work)
                    return false;
            }
            if (t.StaffOnly)
            {
                Human human = target.Citizen.Native;
                if (human == null || human.Workplace() != L.Work)
                    return false;
            }
            return true;
        }

        // Object tasks with no keywords accept any target of their type. Otherwise the preset name
        // must match one keyword.
        if (t.Keywords.Length == 0)
            return true;
        return MatchesWords(target.PresetName, t.Keywords);
    }

    /// <summary>
    /// Splits the preset once with WordSplit and caches the words per preset in WordCache. The
    /// match succeeds when any word starts with any keyword, ignoring case. An empty preset never
    /// matches, and an empty keyword matches any non-empty word.
    /// </summary>
    internal static bool MatchesWords(string preset, params string[] keywords)
    {
        if (string.IsNullOrEmpty(preset))
            return false;
        if (!WordCache.TryGetValue(preset, out string[]? words))
            WordCache[preset] = words = WordSplit.Split(preset).Where(w => w.Length > 0).ToArray();
        foreach (string word in words)
        {
            foreach (string keyword in keywords)
            {
                if (word.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The checks run in order and the first decisive one wins. NoWage jobs are never at work, and
    /// a stall owner is judged only by AtStall, even with a work address. With no work address, a
    /// cataloged job counts as at work anywhere on the street.
    /// </summary>
    internal bool AtWork(Life life)
    {
        if (!life.IsActive || !Sod.Player.IsReady)
            return false;
        JobDef? job = FindJob(life.JobTitle);
        if (job != null && job.NoWage)
            return false;
        AddressRef here = Sod.Player.Address;

        if (job != null && job.Tasks.Any(t => t.AroundHome)
            && life.Home.IsValid && here.IsValid && here.Building == life.Home.Building)
            return true;
        if (HasStall(life))
            return AtStall(life);
        if (!life.Work.IsValid)
            return job != null && Sod.Player.IsOnStreet;
        if (here == life.Work)
            return true;
        if (IsEmployerAddress(here))
            return true;
        if (job != null && job.Tasks.Any(t => t.AnywhereInCity) && Sod.Player.IsOnStreet)
            return true;
        if (job != null && job.Tasks.Any(t => t.AnywhereInBuilding) && here.IsValid && life.Work.Building.IsValid)
            return here.Building == life.Work.Building;
        return false;
    }

    /// <summary>
    /// A negative OwnCompanyId means no employer company. A lookup that throws counts as not the
    /// employer.
    /// </summary>
    private static bool IsEmployerAddress(AddressRef address)
    {
        if (OwnCompanyId < 0 || !address.IsValid)
            return false;
        try
        {
            Company company = address.Native?.company;
            return company is not null && company.companyID == OwnCompanyId;
        }
        catch
        {
            return false;
        }
    }

    private bool IsShiftNow()
    {
        return L.IsActive && IsShiftHour(Sod.Time.Now);
    }

    /// <summary>
    /// The key uses the first valid id among citizen, door and item. For bare positions, &lt;&lt;
    /// binds tighter than ^, so (3.25, y, 1.5) gives 32 ^ (15 &lt;&lt; 12) = 61472, and the key
    /// becomes "&lt;task id&gt;:61472".
    /// </summary>
    private static string CooldownKey(WorkTask t, CitizenRef citizen, DoorRef door, InteractableRef item, Vector3 pos)
    {
        int id = citizen.IsValid ? citizen.Id
            : door.IsValid ? door.Id
            : item.IsValid ? item.Id
            : (int)(pos.x * 10f) ^ (int)(pos.z * 10f) << 12;
        return t.Id + ":" + id;
    }

    private int DoneToday(WorkTask t)
    {
        return L.TaskCountsToday.TryGetValue(t.Id, out int count) ? count : 0;
    }

    /// <summary>
    /// A cooldown is an absolute game minute, and it is active while the current minute is below
    /// it.
    /// </summary>
    private bool OnCooldown(WorkTask t, ActionTarget target)
    {
        if (L.TaskCooldowns.TryGetValue(CooldownKey(t, target.Citizen, target.Door, target.Item, target.Position), out long until))
            return Sod.Time.Now.AbsoluteMinute < until;
        return false;
    }

    /// <summary>
    /// Pay is the wage times the factor with banker's rounding, but never under 1. A wage of 12
    /// with factor 0.25 pays 3, and a wage of 1 with factor 0.2 rounds to 0, so it pays 1.
    /// </summary>
    private void Finish(WorkTask t, ActionContext ctx)
    {
        var target = (ActionTarget)ctx;
        int pay = Math.Max(1, (int)Math.Round(L.HourlyWage * t.PayFactor));
        string key = CooldownKey(t, target.Citizen, target.Door, target.Item, target.Position);
        long until = Sod.Time.Now.AbsoluteMinute + t.CooldownMinutes;
        OwnMoney(pay, false);
        _life.Update(l =>
        {
            l.TaskCooldowns[key] = until;
            l.TaskCountsToday[t.Id] = (l.TaskCountsToday.TryGetValue(t.Id, out int count) ? count : 0) + 1;
            l.TasksToday++;
            l.BonusToday += pay;
            l.TotalEarned += pay;
            return l;
        });

        // Object targets are named by their formatted, lowercased preset. Citizens with a blank or
        // "Unknown…" name become "a coworker" for staff tasks; otherwise they become "a customer"
        // or "someone".
        string who = target.Name ?? "";
        if (t.Targets != ActionTargets.Citizens)
            who = Format.Job(target.PresetName ?? "").ToLowerInvariant();
        if (t.Targets == ActionTargets.Citizens && t.StaffOnly
            && (who.Length == 0 || who.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase)))
            who = Lang.T("a coworker");
        if (t.Targets == ActionTargets.Citizens
            && (who.Length == 0 || who.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase)))
            who = t.CustomersOnly ? Lang.T("a customer") : "someone";

        // Done is a format template with {0} for the target. Without one, only the target's name
        // is shown.
        string done = string.Format(Lang.T(t.Done ?? "{0}"), who);
        Sod.Hud.Notify(Lang.F($"{done}  +{pay} Crows"), NotifyStyle.Success, default);
        Mod.Log.Info($"Task '{t.Id}' on {target.PresetName} ({target.Name}): +{pay}");
        AfterTask(t);
    }

    /// <summary>
    /// Only cooldowns that have expired by now are removed, so longer ones carry into the new day.
    /// ToList copies the keys first because the dictionary cannot change while it is being
    /// enumerated.
    /// </summary>
    private void NewWorkDay()
    {
        long now = Sod.Time.Now.AbsoluteMinute;
        _life.Update(l =>
        {
            foreach (string key in l.TaskCooldowns.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                l.TaskCooldowns.Remove(key);
            l.TasksToday = 0;
            l.TaskCountsToday.Clear();
            l.BonusToday = 0;
            return l;
        });
    }

    /// <summary>
    /// Logs whether the current title maps to a catalog job and which tasks it brings.
    /// </summary>
    private void LogJobSupport()
    {
        if (!L.IsActive)
            return;
        JobDef? job = CurrentJob;
        Mod.Log.Info(job == null
            ? Lang.F($"Job: '{L.JobTitle}' has no NewLife tasks yet (add its preset name to Jobs/JobCatalog.cs)")
            : $"Job: {L.JobTitle} → {job.Title}, tasks: {string.Join(", ", job.Tasks.Select(t => t.Label))}");
    }

    /// <summary>
    /// Builds one HUD line per task: the translated label plus a grey hint from Where.
    /// </summary>
    private string[] TaskLines()
    {
        JobDef? job = CurrentJob;
        if (job == null)
            return Array.Empty<string>();
        return job.Tasks.Select(t => Lang.F($"{Lang.T(t.Label)} – <color=#9AA4AE>{Where(t)}</color>")).ToArray();
    }

    /// <summary>
    /// The place suffix is chosen in the order city, home, building. Keyword tasks show their first
    /// two keywords, so {"sink","tap","basin"} gives "sink, tap…".
    /// </summary>
    private static string Where(WorkTask t)
    {
        string place = t.AnywhereInCity ? Lang.T(" (anywhere)")
            : t.AroundHome ? Lang.T(" (your building)")
            : t.AnywhereInBuilding ? Lang.T(" (building)")
            : "";
        if (t.Targets == ActionTargets.Citizens)
            return (t.CustomersOnly ? Lang.T("customers") : t.StaffOnly ? Lang.T("coworkers") : Lang.T("people")) + place;
        if (t.Targets == ActionTargets.Doors)
            return Lang.T("doors") + place;
        List<string> words = t.Keywords.Take(2).ToList();
        if (words.Count == 0)
            return Lang.T("anything") + place;
        return string.Join(", ", words) + (t.Keywords.Length > 2 ? "…" : "") + place;
    }

    /// <summary>
    /// Diagnoses the object in view. All lines go to the log joined by " | ", but the HUD shows
    /// only the first six.
    /// </summary>
    private void InspectLookingAt()
    {
        Interactable looked = Sod.Player.LookingAt;
        if (looked is null)
        {
            Sod.Hud.Notify(Lang.T("Look at an object first."), NotifyStyle.Info, default);
            return;
        }
        string preset = looked.PresetName();
        AddressRef here = Sod.Player.Address;
        string company = "";
        try
        {
            // A failure reading the company leaves it empty, and the company bracket is then left
            // out.
            company = here.IsValid ? here.Native?.company?.name ?? "" : "";
        }
        catch
        {
        }

        var lines = new List<string>
        {
            $"'{preset}' ({looked.DisplayName()}) at {here.Name}"
            + (company.Length > 0 ? $" [{company}, yours: {IsEmployerAddress(here) || here == L.Work}]" : "")
        };
        JobDef? job = CurrentJob;
        if (job == null)
        {
            lines.Add(L.IsActive ? "your job '" + L.JobTitle + "' has no NewLife tasks" : "you are not living anyone's life");
        }
        else
        {
            lines.Add($"at work: {AtWork(L)}, in shift: {IsShiftNow()}");
            lines.Add(WorkMarkerLine().Trim());
            if (StallLine().Length > 0)
                lines.Add(StallLine().Trim());
            foreach (WorkTask task in job.Tasks)
            {
                bool nameMatch = task.Keywords.Length == 0 || MatchesWords(preset, task.Keywords);
                // "offered" asks the registered action itself, so it can be compared with the
                // plain keyword match.
                bool offered = _taskActions.TryGetValue(task.Id, out ModAction? action) && action.AppliesTo(looked);
                lines.Add($"  {task.Label}: {(offered ? "YES" : "no")} (name match {(nameMatch ? "yes" : "no")}, targets {task.Targets})");
            }
        }
        lines.Add(BuyBusinessCheck(looked, preset));
        Mod.Log.Info("Inspect: " + string.Join(" | ", lines));
        Sod.Hud.Notify(string.Join("\n", lines.Take(6)), NotifyStyle.Info, default);
    }

    /// <summary>
    /// Lists the preset counts at the player's address in name order, then every occupation preset
    /// with the NewLife job it maps to, if any.
    /// </summary>
    private static string DumpWorkplace()
    {
        var sb = new StringBuilder();
        AddressRef here = Sod.Player.Address;
        sb.AppendLine($"== Objects at {(here.IsValid ? here.Name : "<no address>")} (preset name × count)");
        if (here.IsValid)
        {
            foreach (IGrouping<string, Interactable> group in Sod.World.InteractablesIn(here).GroupBy(i => i.PresetName()).OrderBy(g => g.Key))
                sb.AppendLine($"  {group.Key} × {group.Count()}");
        }
        sb.AppendLine("== Job presets in this game");
        foreach (string name in Sod.Presets.Names<OccupationPreset>().OrderBy(n => n))
        {
            JobDef? job = FindJob(name);
            sb.AppendLine($"  {name}{(job != null ? "   → NewLife: " + job.Title : "")}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Installs ScreenTitles with log callbacks, and refreshes titles under the key "titles" once
    /// game data is ready.
    /// </summary>
    private void DeclareJobTitles()
    {
        ScreenTitles.Install(m => Mod.Log.Info(m), m => Mod.Log.Warning(m));
        WhenDataReady("titles", () => RefreshTitles());
    }

    /// <summary>
    /// Scans the game types Occupation, Human and Citizen, skipping any that are absent. It yields
    /// their own non-abstract, non-generic instance methods that return string and contain "Title",
    /// leaving out property getters and names starting with "_".
    /// </summary>
    private static IEnumerable<MethodInfo> TitleMethods()
    {
        foreach (string typeName in new[] { "Occupation", "Human", "Citizen" })
        {
            Type? type = GameTypes().FirstOrDefault(x => x.Name == typeName);
            if (type == null)
                continue;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.ReturnType == typeof(string)
                    && !method.IsAbstract
                    && !method.IsGenericMethod
                    && !method.Name.StartsWith("get_")
                    && !method.Name.StartsWith("_")
                    && method.Name.IndexOf("Title", StringComparison.OrdinalIgnoreCase) >= 0)
                    yield return method;
            }
        }
    }

    /// <summary>
    /// Uses the explicit title first, then the role's name. A hired member with neither becomes
    /// "Office Worker", and anyone else gets an empty string.
    /// </summary>
    private static string TitleOf(StaffMember s)
    {
        if (s.Title.Length > 0)
            return s.Title;
        if (s.Role.Length > 0)
            return RoleName(s.Role);
        return s.Hired ? Lang.T("Office Worker") : "";
    }
}
