// Stand-in for the command-line parsing library (Ookii.CommandLine): arguments are "-Name value" pairs named
// after the properties of the arguments class that carry CommandLineArgumentAttribute.
namespace Ookii.CommandLine
{
    using System;
    using System.Linq;
    using System.Reflection;

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CommandLineArgumentAttribute : Attribute
    {
        public bool IsRequired { get; set; }
        public object DefaultValue { get; set; }
    }

    public class CommandLineArgumentException : Exception
    {
        public CommandLineArgumentException(string message) : base(message)
        {
        }
    }

    public class CommandLineParser
    {
        readonly Type argumentsType;
        readonly PropertyInfo[] arguments;

        public CommandLineParser(Type argumentsType)
        {
            this.argumentsType = argumentsType;
            arguments = argumentsType.GetProperties().Where(p => p.IsDefined(typeof(CommandLineArgumentAttribute))).ToArray();
        }

        static CommandLineArgumentAttribute Attribute(PropertyInfo argument) =>
            argument.GetCustomAttribute<CommandLineArgumentAttribute>();

        public object Parse(string[] args)
        {
            var result = Activator.CreateInstance(argumentsType);
            var given = arguments.ToDictionary(a => a, a => false);
            // Only "-Name value" pairs are read, each value set as a string; the library also
            // takes positional arguments and converts values to the property's type.
            for (int i = 0; i < args.Length; i += 2)
            {
                var argument = arguments.FirstOrDefault(a => string.Equals(a.Name, args[i].TrimStart('-', '/'), StringComparison.OrdinalIgnoreCase));
                if (argument == null)
                {
                    throw new CommandLineArgumentException("Unknown argument: " + args[i]);
                }
                if (i + 1 >= args.Length)
                {
                    throw new CommandLineArgumentException("The argument " + argument.Name + " has no value.");
                }
                argument.SetValue(result, args[i + 1]);
                given[argument] = true;
            }
            foreach (var argument in arguments.Where(a => !given[a]))
            {
                if (Attribute(argument).IsRequired)
                {
                    throw new CommandLineArgumentException("The required argument " + argument.Name + " was not supplied.");
                }
                argument.SetValue(result, Attribute(argument).DefaultValue);
            }
            return result;
        }

        public void WriteUsageToConsole()
        {
            // Prints only this one line; the library's usage also describes each argument.
            Console.WriteLine("Usage: " + AppDomain.CurrentDomain.FriendlyName + " " + string.Join(" ", arguments.Select(a =>
                Attribute(a).IsRequired ? "-" + a.Name + " <String>" : "[-" + a.Name + " <String>]")));
        }
    }
}
