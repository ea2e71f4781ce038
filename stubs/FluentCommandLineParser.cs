// A small replacement for the FluentCommandLineParser package, which cannot be had here. It holds
// only what Main in src/Program.cs calls: options given as "--name value" pairs, where the value
// is always the next argument, converted to the property's type with the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace CommandLineParser.Core
{
    public class FluentCommandLineParser<T> where T : new()
    {
        private readonly List<Option> options = new List<Option>();

        public T Object { get; } = new T();

        public Option<TProperty> Setup<TProperty>(Expression<Func<T, TProperty>> property)
        {
            Option<TProperty> option = new Option<TProperty>((PropertyInfo)((MemberExpression)property.Body).Member);
            options.Add(option);
            return option;
        }

        public ParseResult Parse(string[] args)
        {
            ParseResult result = new ParseResult();
            HashSet<Option> given = new HashSet<Option>();

            for (int i = 0; i < args.Length; i += 2)
            {
                // Options are matched only in the "--name" form; the real library also accepts
                // short names and "-" or "/" prefixes.
                Option option = args[i].StartsWith("--") ? options.Find(o => o.Name == args[i].Substring(2)) : null;
                if (option == null || i + 1 >= args.Length)
                {
                    result.HasErrors = true;
                    break;
                }
                try
                {
                    option.Property.SetValue(Object, Convert.ChangeType(args[i + 1], option.Property.PropertyType, CultureInfo.InvariantCulture));
                    given.Add(option);
                }
                catch (Exception)
                {
                    result.HasErrors = true;
                }
            }

            foreach (Option option in options)
            {
                if (given.Contains(option))
                    continue;
                if (option.IsRequired)
                    result.HasErrors = true;
                else if (option.HasDefault)
                    option.Property.SetValue(Object, option.Default);
            }
            return result;
        }
    }

    public abstract class Option
    {
        internal PropertyInfo Property;
        internal string Name;
        internal bool IsRequired;
        internal bool HasDefault;
        internal object Default;
    }

    public class Option<TProperty> : Option
    {
        internal Option(PropertyInfo property)
        {
            Property = property;
        }

        public Option<TProperty> As(string name)
        {
            Name = name;
            return this;
        }

        public Option<TProperty> Required()
        {
            IsRequired = true;
            return this;
        }

        public Option<TProperty> SetDefault(TProperty value)
        {
            HasDefault = true;
            Default = value;
            return this;
        }
    }

    public class ParseResult
    {
        public bool HasErrors { get; internal set; }
    }
}
