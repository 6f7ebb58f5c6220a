namespace SodApi;

/// <summary>Counts holders that need the game's own input switched off, and turns it back on
/// when the last one lets go, but only if it was switched off here.</summary>
internal static class GameInputGate
{
    private static int _count;
    private static bool _weDisabled;

    internal static bool Held => _count > 0;

    internal static void Acquire()
    {
        // Only the first holder touches the game's input.
        if (_count++ > 0) return;
        try
        {
            var input = InputController.Instance;
            // If input was already off, it is left alone and never switched back on here.
            if (input != null && input.enableInput)
            {
                input.enableInput = false;
                _weDisabled = true;
            }
        }
        catch { }
    }

    internal static void Release()
    {
        // An extra Release at zero is ignored, so the count never goes negative.
        if (_count == 0 || --_count > 0) return;
        if (!_weDisabled) return;
        _weDisabled = false;
        try
        {
            var input = InputController.Instance;
            if (input != null && !input.enableInput)
                input.enableInput = true;
        }
        catch { }
    }
}
