// Stand-in for .NET Framework's Windows Workflow Foundation (System.Activities), which Mono lacks:
// an argument is either bound to a workflow argument by name (XAML "[name]") or holds a constant.
namespace System.Activities
{
    public enum ArgumentDirection
    {
        In,
        Out,
        InOut
    }

    public abstract class Argument
    {
        internal string BoundName { get; set; }
        internal object Constant { get; set; }

        internal object GetValue(ActivityContext context)
        {
            object value;
            if (BoundName == null)
                return Constant;
            return context.Values.TryGetValue(BoundName, out value) ? value : null;
        }

        internal void SetValue(ActivityContext context, object value)
        {
            if (BoundName != null)
                context.Values[BoundName] = value;
        }

        internal static ArgumentDirection DirectionOf(Type argumentType)
        {
            var definition = argumentType.GetGenericTypeDefinition();
            if (definition == typeof(InArgument<>))
                return ArgumentDirection.In;
            return definition == typeof(OutArgument<>) ? ArgumentDirection.Out : ArgumentDirection.InOut;
        }
    }

    public sealed class InArgument<T> : Argument
    {
        public InArgument()
        {
        }

        public InArgument(T constValue)
        {
            Constant = constValue;
        }

        public static implicit operator InArgument<T>(T constValue)
        {
            return new InArgument<T>(constValue);
        }

        public T Get(ActivityContext context)
        {
            var value = GetValue(context);
            return value is T ? (T)value : default(T);
        }
    }

    /// <summary>
    /// Unlike WF's OutArgument&lt;T&gt;, which has Get and Set, this one is written only through
    /// Argument.SetValue, which does nothing when the argument is unbound.
    /// </summary>
    public sealed class OutArgument<T> : Argument
    {
    }

    public sealed class InOutArgument<T> : Argument
    {
    }
}
