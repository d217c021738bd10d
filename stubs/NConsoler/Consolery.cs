// Stand-in for the NConsoler command-line library (not served here): only the members JaltaNo calls.
// Consolery.Run picks the static [Action] method named by the first argument (case-insensitive),
// binds [Required] parameters by position and [Optional] ones as /name:value, /name (true) or
// /-name (false), splits string[] values on '+', and prints help ("help", "/?", "help <action>").
// Errors are one line on standard error with exit code -1; an action's exception prints its message.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace NConsoler
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ActionAttribute : Attribute
    {
        public ActionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RequiredAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class OptionalAttribute : Attribute
    {
        public OptionalAttribute(object defaultValue)
        {
            Default = defaultValue;
        }

        public object Default { get; private set; }

        public string Description { get; set; }
    }

    public static class Consolery
    {
        public static void Run(Type targetType, string[] args)
        {
            var actions = targetType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.IsDefined(typeof(ActionAttribute), false)).ToList();
            var program = targetType.Assembly.GetName().Name;
            try
            {
                if (args.Length == 0 || IsHelp(args[0]))
                {
                    if (args.Length > 1)
                        PrintActionHelp(program, FindAction(actions, args[1]));
                    else
                        PrintHelp(program, actions);
                    return;
                }

                // Every run takes its first argument as the action name, even when the type has
                // only one action. NConsoler itself, with a single action, binds all arguments to
                // that action without a name.
                var action = FindAction(actions, args[0]);
                var values = Bind(action, args.Skip(1).ToArray());
                try
                {
                    action.Invoke(null, values);
                }
                catch (TargetInvocationException ex)
                {
                    Fail(ex.InnerException.Message);
                }
            }
            catch (NConsolerException ex)
            {
                Fail(ex.Message);
            }
        }

        private static void Fail(string message)
        {
            Console.Error.WriteLine(message);
            Environment.ExitCode = -1;
        }

        private static bool IsHelp(string arg)
        {
            return new[] { "help", "/?", "/help", "-?", "-h", "--help" }.Contains(arg.ToLowerInvariant());
        }

        private static MethodInfo FindAction(List<MethodInfo> actions, string name)
        {
            var action = actions.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (action == null)
                throw new NConsolerException("Unknown action name: {0}", name);
            return action;
        }

        private static bool IsRequired(ParameterInfo parameter)
        {
            return parameter.IsDefined(typeof(RequiredAttribute), false);
        }

        private static OptionalAttribute GetOptional(ParameterInfo parameter)
        {
            return (OptionalAttribute)parameter.GetCustomAttributes(typeof(OptionalAttribute), false).FirstOrDefault();
        }

        /// <summary>
        /// An argument is a switch when it starts with '/' and names an optional parameter of the
        /// action; anything else (a Unix path, say) fills the next required parameter.
        /// </summary>
        private static object[] Bind(MethodInfo action, string[] args)
        {
            var parameters = action.GetParameters();
            var values = new object[parameters.Length];
            var set = new bool[parameters.Length];
            var positional = new List<string>();
            foreach (var arg in args)
            {
                var index = -1;
                string value = null;
                if (arg.StartsWith("/") && arg.Length > 1)
                {
                    var name = arg.Substring(1);
                    var colon = name.IndexOf(':');
                    if (colon >= 0)
                    {
                        value = name.Substring(colon + 1);
                        name = name.Substring(0, colon);
                    }
                    var negated = colon < 0 && name.StartsWith("-");
                    if (negated)
                        name = name.Substring(1);
                    index = Array.FindIndex(parameters, p => !IsRequired(p) && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0 && value == null)
                    {
                        if (parameters[index].ParameterType != typeof(bool))
                            throw new NConsolerException("Parameter '{0}' needs a value (/{0}:value)", parameters[index].Name);
                        value = negated ? "false" : "true";
                    }
                }

                if (index < 0)
                {
                    positional.Add(arg);
                    continue;
                }
                if (set[index])
                    throw new NConsolerException("Parameter '{0}' is set more than once", parameters[index].Name);
                values[index] = Convert(parameters[index], value);
                set[index] = true;
            }

            var required = parameters.Where(IsRequired).ToArray();
            if (positional.Count > required.Length)
                throw new NConsolerException("Unknown parameter: {0}", positional[required.Length]);
            if (positional.Count < required.Length)
                throw new NConsolerException("Missing required parameter '{0}'", required[positional.Count].Name);
            for (int i = 0; i < required.Length; i++)
                values[required[i].Position] = Convert(required[i], positional[i]);

            for (int i = 0; i < parameters.Length; i++)
            {
                if (!set[i] && !IsRequired(parameters[i]))
                    values[i] = GetOptional(parameters[i]).Default;
            }
            return values;
        }

        private static object Convert(ParameterInfo parameter, string value)
        {
            var type = parameter.ParameterType;
            try
            {
                if (type == typeof(string[]))
                    return value.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
                return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                throw new NConsolerException("Value '{0}' of parameter '{1}' is not valid", value, parameter.Name);
            }
        }

        private static string GetDescription(MethodInfo action)
        {
            return ((ActionAttribute)action.GetCustomAttributes(typeof(ActionAttribute), false)[0]).Description;
        }

        private static void PrintHelp(string program, List<MethodInfo> actions)
        {
            Console.WriteLine("usage: {0} <action> <required parameters> [/option:value ...]", program);
            Console.WriteLine();
            Console.WriteLine("Actions:");
            foreach (var action in actions)
                Console.WriteLine("    {0,-16} {1}", action.Name.ToLowerInvariant(), GetDescription(action));
            Console.WriteLine();
            Console.WriteLine("For the parameters of an action: {0} help <action>", program);
        }

        private static void PrintActionHelp(string program, MethodInfo action)
        {
            var parameters = action.GetParameters();
            var usage = new StringBuilder();
            usage.AppendFormat("usage: {0} {1}", program, action.Name.ToLowerInvariant());
            foreach (var parameter in parameters)
            {
                if (IsRequired(parameter))
                    usage.AppendFormat(" {0}", parameter.Name);
                else
                    usage.AppendFormat(parameter.ParameterType == typeof(bool) ? " [/{0}]" : " [/{0}:value]", parameter.Name);
            }
            Console.WriteLine(GetDescription(action));
            Console.WriteLine(usage);
            Console.WriteLine();
            foreach (var parameter in parameters)
            {
                var optional = GetOptional(parameter);
                if (optional == null)
                    Console.WriteLine("    {0,-28} {1}", parameter.Name, ((RequiredAttribute)parameter.GetCustomAttributes(typeof(RequiredAttribute), false)[0]).Description);
                else
                    Console.WriteLine("    {0,-28} {1} (default: {2})", "/" + parameter.Name, optional.Description, optional.Default);
            }
        }
    }

    public class NConsolerException : Exception
    {
        public NConsolerException(string format, params object[] args)
            : base(string.Format(format, args))
        {
        }
    }
}
