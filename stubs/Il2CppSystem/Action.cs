// Stand-in for Il2CppSystem.Action: an IL2CPP delegate made from a managed one.
namespace Il2CppSystem
{
    public sealed class Action : Object
    {
        private readonly System.Action _invoke;

        public Action(System.Action invoke) { _invoke = invoke; }

        public void Invoke() => _invoke();

        public static implicit operator Action(System.Action invoke) => invoke == null ? null : new Action(invoke);

        public static Action operator +(Action a, Action b) => a is null ? b : b is null ? a : new Action(a._invoke + b._invoke);

        public static Action operator -(Action a, Action b)
        {
            if (a is null || b is null) return a;
            System.Action rest = a._invoke - b._invoke;
            return rest == null ? null : new Action(rest);
        }
    }
}
