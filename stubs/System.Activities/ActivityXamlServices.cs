// Stand-in for .NET Framework's Windows Workflow Foundation (System.Activities.XamlIntegration), which Mono
// lacks: loads a WF XAML workflow into a DynamicActivity.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace System.Activities.XamlIntegration
{
    public static class ActivityXamlServices
    {
        const string ActivitiesNamespace = "http://schemas.microsoft.com/netfx/2009/xaml/activities";
        static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        public static Activity Load(Stream stream)
        {
            var root = XElement.Load(stream);
            var activity = new DynamicActivity { Name = (string)root.Attribute(Xaml + "Class") };
            foreach (var property in root.Elements(Xaml + "Members").Elements(Xaml + "Property"))
            {
                activity.Properties.Add(new DynamicActivityProperty
                {
                    Name = (string)property.Attribute("Name"),
                    Type = ParseType(property, (string)property.Attribute("Type"))
                });
            }
            // Property elements such as <TextExpression.NamespacesForImplementation> are designer data.
            var body = root.Elements().FirstOrDefault(e => e.Name != Xaml + "Members" && !e.Name.LocalName.Contains('.'));
            if (body != null)
                activity.Implementation = (Activity)Create(body);
            return activity;
        }

        static object Create(XElement element)
        {
            var typeArguments = (string)element.Attribute(Xaml + "TypeArguments");
            var arguments = typeArguments == null ? new Type[0] : Split(typeArguments).Select(a => ParseType(element, a)).ToArray();
            var instance = Activator.CreateInstance(FindType(element.Name.Namespace, element.Name.LocalName, arguments));
            // Attributes in a namespace are XAML directives or attached designer properties.
            foreach (var attribute in element.Attributes().Where(a => a.Name.Namespace == XNamespace.None))
            {
                var property = instance.GetType().GetProperty(attribute.Name.LocalName);
                if (property == null)
                    throw new ArgumentException(string.Format("'{0}' has no property '{1}'.", element.Name.LocalName, attribute.Name.LocalName));
                property.SetValue(instance, Convert(property.PropertyType, attribute.Value), null);
            }
            // Only attributes set properties; child elements and property elements such as
            // <Assign.To> are never read, whereas WF's XAML reader reads them as well.
            return instance;
        }

        // "[name]" binds an argument to the workflow's argument of that name; any other text is a constant.
        static object Convert(Type type, string text)
        {
            if (!typeof(Argument).IsAssignableFrom(type))
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            var argument = (Argument)Activator.CreateInstance(type);
            // WF compiles bracketed text as an expression, but here it is only a name: '[ a ]'
            // binds to argument 'a', and '[a + b]' binds to an argument named 'a + b' that no
            // workflow declares, so reading it gives no value.
            if (text.StartsWith("[") && text.EndsWith("]"))
                argument.BoundName = text.Substring(1, text.Length - 2).Trim();
            else
                argument.Constant = TypeDescriptor.GetConverter(type.GetGenericArguments()[0]).ConvertFromInvariantString(text);
            return argument;
        }

        // A type name such as "InArgument(s:Message)": prefix, name and type arguments.
        static Type ParseType(XElement scope, string text)
        {
            text = text.Trim();
            int open = text.IndexOf('(');
            var name = open < 0 ? text : text.Substring(0, open);
            var arguments = open < 0 ? new Type[0]
                : Split(text.Substring(open + 1, text.LastIndexOf(')') - open - 1)).Select(a => ParseType(scope, a)).ToArray();
            int colon = name.IndexOf(':');
            var ns = colon < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(name.Substring(0, colon));
            if (ns == null)
                throw new ArgumentException(string.Format("Unknown XML namespace prefix in type '{0}'.", text));
            return FindType(ns, name.Substring(colon + 1), arguments);
        }

        static IEnumerable<string> Split(string list)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == '(') depth++;
                else if (list[i] == ')') depth--;
                else if (list[i] == ',' && depth == 0)
                {
                    yield return list.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return list.Substring(start);
        }

        static Type FindType(XNamespace ns, string name, Type[] arguments)
        {
            var clrName = arguments.Length > 0 ? name + "`" + arguments.Length : name;
            Type type = null;
            if (ns.NamespaceName == ActivitiesNamespace)
            {
                // Matches by simple name among this stub assembly's exported types, whatever their
                // CLR namespace, where WF maps the activities XML namespace to a fixed set of CLR
                // namespaces.
                type = typeof(Activity).Assembly.GetExportedTypes().FirstOrDefault(t => t.Name == clrName);
            }
            else if (ns == Xaml)
            {
                type = Type.GetType("System." + clrName);
            }
            else if (ns.NamespaceName.StartsWith("clr-namespace:"))
            {
                // clr-namespace:NS;assembly=ASM; the assembly is asked for by its name, so resolve handlers get their turn.
                var parts = ns.NamespaceName.Substring("clr-namespace:".Length).Split(';');
                var assemblyName = parts.Length > 1 ? parts[1].Substring(parts[1].IndexOf('=') + 1) : typeof(Activity).Assembly.GetName().Name;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)
                    ?? Assembly.Load(assemblyName);
                type = assembly.GetType(parts[0] + "." + clrName);
            }
            if (type == null)
                throw new ArgumentException(string.Format("Unknown type '{0}' in XML namespace '{1}'.", name, ns.NamespaceName));
            return arguments.Length > 0 ? type.MakeGenericType(arguments) : type;
        }
    }
}
