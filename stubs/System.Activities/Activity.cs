// Stand-in for .NET Framework's Windows Workflow Foundation (System.Activities), which Mono lacks:
// the activity model that the channel's workflows and the activity library use.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace System.Activities
{
    public abstract class Activity
    {
        protected Activity()
        {
            DisplayName = GetType().Name;
        }

        public string DisplayName { get; set; }

        // Runs the activity against the workflow's values; gives its result, if any.
        internal abstract object Execute(ActivityContext context);
    }

    public abstract class Activity<TResult> : Activity
    {
        public OutArgument<TResult> Result { get; set; }
    }

    public abstract class AsyncCodeActivity<TResult> : Activity<TResult>
    {
        protected virtual void CacheMetadata(CodeActivityMetadata metadata)
        {
            var arguments = new Collection<RuntimeArgument>();
            foreach (var property in GetType().GetProperties().Where(p => typeof(Argument).IsAssignableFrom(p.PropertyType)))
            {
                var argument = new RuntimeArgument(property.Name, property.PropertyType.GetGenericArguments()[0],
                    Argument.DirectionOf(property.PropertyType), property.IsDefined(typeof(RequiredArgumentAttribute), true));
                metadata.Bind((Argument)property.GetValue(this, null), argument);
                arguments.Add(argument);
            }
            metadata.SetArgumentsCollection(arguments);
        }

        protected abstract IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state);

        protected abstract TResult EndExecute(AsyncCodeActivityContext context, IAsyncResult result);

        internal override object Execute(ActivityContext context)
        {
            CacheMetadata(new CodeActivityMetadata());
            var asyncContext = new AsyncCodeActivityContext(context.Values);
            using (var done = new ManualResetEvent(false))
            {
                var result = BeginExecute(asyncContext, r => done.Set(), null);
                done.WaitOne();
                TResult value = EndExecute(asyncContext, result);
                if (Result != null)
                    Result.SetValue(context, value);
                return value;
            }
        }
    }

    public class ActivityContext
    {
        internal ActivityContext(IDictionary<string, object> values)
        {
            Values = values;
        }

        // The workflow's argument values, by name.
        internal IDictionary<string, object> Values { get; private set; }
    }

    public sealed class AsyncCodeActivityContext : ActivityContext
    {
        internal AsyncCodeActivityContext(IDictionary<string, object> values) : base(values)
        {
        }
    }

    public sealed class CodeActivityMetadata
    {
        internal CodeActivityMetadata()
        {
        }

        public void Bind(Argument binding, RuntimeArgument argument)
        {
            // Only checks that a required argument was supplied and binds nothing, unlike WF,
            // where Bind attaches the argument to the runtime argument; values here reach an
            // argument only through its BoundName.
            if (binding == null && argument.IsRequired)
                throw new ArgumentException(string.Format("Value for a required activity argument '{0}' was not supplied.", argument.Name));
        }

        /// <summary>
        /// Empty here, so the collection is dropped, whereas WF registers these runtime arguments
        /// with the activity.
        /// </summary>
        public void SetArgumentsCollection(Collection<RuntimeArgument> arguments)
        {
        }
    }

    public sealed class RuntimeArgument
    {
        public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction, bool isRequired)
        {
            // The type and direction are discarded; WF's RuntimeArgument keeps both as properties.
            Name = name;
            IsRequired = isRequired;
        }

        internal string Name { get; private set; }
        internal bool IsRequired { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    public sealed class DynamicActivity : Activity
    {
        public DynamicActivity()
        {
            Properties = new PropertyCollection();
        }

        public string Name { get; set; }

        public KeyedCollection<string, DynamicActivityProperty> Properties { get; private set; }

        internal Activity Implementation { get; set; }

        internal override object Execute(ActivityContext context)
        {
            if (Implementation != null)
                Implementation.Execute(context);
            return null;
        }

        class PropertyCollection : KeyedCollection<string, DynamicActivityProperty>
        {
            protected override string GetKeyForItem(DynamicActivityProperty item)
            {
                return item.Name;
            }
        }
    }

    public sealed class DynamicActivityProperty
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }
}

namespace System.Activities.Statements
{
    public sealed class Assign<T> : Activity
    {
        public OutArgument<T> To { get; set; }
        public InArgument<T> Value { get; set; }

        internal override object Execute(ActivityContext context)
        {
            To.SetValue(context, Value.Get(context));
            return null;
        }
    }
}
