/*
 * Runs every UI poller once per tick in a fixed order. Each call sits in its own try, so one
 * failing service does not stop the rest, and failures are counted per name to throttle logging.
 * Also passes world unload, main menu ready and shutdown on to the services, swallowing errors
 * there.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SodApi;

internal static class UiRuntime
{
    /// <summary>
    /// Failure counts keyed by poller name; they are never reset, so they grow for the life of the
    /// process.
    /// </summary>
    private static readonly Dictionary<string, int> _failures = new Dictionary<string, int>();

    internal static void Tick()
    {
        try { TextRegistry.Poll(); }
        catch (Exception ex) { Fail("Text", ex); }

        try { MenuButtons.Poll(); }
        catch (Exception ex) { Fail("MainMenu", ex); }

        try { PopupService.Poll(); }
        catch (Exception ex) { Fail("Popups", ex); }

        try { HudService.Poll(); }
        catch (Exception ex) { Fail("Hud", ex); }

        try { OverlayService.Poll(); }
        catch (Exception ex) { Fail("Overlay", ex); }

        try { WidgetInput.Poll(); }
        catch (Exception ex) { Fail("Widgets", ex); }

        try { TextEntryService.Poll(); }
        catch (Exception ex) { Fail("TextEntry", ex); }

        try { CaptureService.Poll(); }
        catch (Exception ex) { Fail("InputCapture", ex); }

        try { KitToast.Poll(); }
        catch (Exception ex) { Fail("Toasts", ex); }

        try { KitNotices.Poll(); }
        catch (Exception ex) { Fail("Notices", ex); }
    }

    private static void Fail(string what, Exception ex)
    {
        _failures.TryGetValue(what, out int n);
        _failures[what] = ++n;
        // Logs the first failure and every 600th after it, e.g. a poller failing every tick logs
        // at 1, 600, 1200.
        if (n == 1 || n % 600 == 0)
            Kit.Log?.LogWarning($"UI {what} poller failed ({n}x): {Guard.Unwrap(ex)}");
    }

    internal static void OnWorldUnloaded()
    {
        try { HudService.OnWorldUnloaded(); } catch { }
        try { CaptureService.OnWorldUnloaded(); } catch { }
        try { PopupService.OnSceneGone(); } catch { }
    }

    internal static void OnMainMenuReady()
    {
        // Not wrapped in a try, so if MenuButtons throws, KitNotices.OnMainMenu is skipped and the
        // notices fall back to their own 30-frame menu check.
        MenuButtons.OnMainMenuReady();
        KitNotices.OnMainMenu();
    }

    internal static void Shutdown()
    {
        try { TextEntryService.Shutdown(); } catch { }
        try { CaptureService.Shutdown(); } catch { }
        try { MenuButtons.Shutdown(); } catch { }
        try { OverlayService.Shutdown(); } catch { }
    }
}
