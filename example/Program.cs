// The example host: plays the part of the desktop accounting program (Visual FoxPro-style) that
// creates the BrineNor classes by ProgId and calls them. It runs a script of lines such as
//   o = CREATEOBJECT("BrineNor.Utils.NIPChecker")
//   o.CheckNip("5260250274")
//   x = o.Kod
//   o.Title = "Raport"
//   ? o.Kod, o.Komunikat, x
//   STRTOFILE(x, "out.txt")
// from a file or standard input. && starts a comment.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace BrineNor.Host
{
    public class Program
    {
        /// <summary>
        /// These are the script variables. Names compare case-insensitively, so X and x are one
        /// variable, and assignments to a name without a dot write here.
        /// </summary>
        private readonly Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly TextWriter output;

        public Program(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>
        /// When the StubServer app setting is non-empty, its address goes to Redirect.Register
        /// before any line runs. The first exception ends the script with exit code 1. Reflection
        /// getters, setters and constructors wrap errors in TargetInvocationException, so the catch
        /// peels those layers to print the underlying message.
        /// </summary>
        public static int Main(string[] args)
        {
            string address = ConfigurationManager.AppSettings["StubServer"];
            if (!string.IsNullOrEmpty(address)) BrineNor.Stubs.Redirect.Register(address);
            var host = new Program(Console.Out);
            try
            {
                // Encoding.Default is the system ANSI code page on .NET Framework, the same
                // encoding FILETOSTR and STRTOFILE use.
                using (TextReader r = args.Length > 0 ? new StreamReader(args[0], Encoding.Default) : Console.In)
                {
                    string line;
                    while ((line = r.ReadLine()) != null) host.Run(line);
                }
                return 0;
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>Runs one script line.</summary>
        public void Run(string line)
        {
            // Stripping comes first, so a line holding only a && comment ends up empty and is
            // skipped.
            line = stripComment(line).Trim();
            if (line == "") return;
            if (line.StartsWith("?"))
            {
                foreach (var e in splitArgs(line.Substring(1))) print(eval(e));
                return;
            }
            // (?!=) keeps x == y from counting as an assignment. For o.Title = "Raport", the
            // target o.Title splits at its last dot into the object expression o and the property
            // Title. The value is converted to that property's type before it is set.
            var m = Regex.Match(line, @"^([A-Za-z_][\w.]*)\s*=(?!=)\s*(.*)$");
            if (m.Success)
            {
                object value = eval(m.Groups[2].Value);
                string target = m.Groups[1].Value;
                int dot = target.LastIndexOf('.');
                if (dot < 0) vars[target] = value;
                else
                {
                    object o = eval(target.Substring(0, dot));
                    PropertyInfo p = findProperty(o, target.Substring(dot + 1));
                    p.SetValue(o, convert(value, p.PropertyType));
                }
                return;
            }
            eval(line);
        }

        private object eval(string expr)
        {
            expr = expr.Trim();
            // Text counts as a quoted literal only when its opening quote appears nowhere but at
            // the end, so "a" + "b" is not one literal. There are no escapes, so a literal can
            // hold only the other quote character.
            if (expr.Length >= 2 && (expr[0] == '"' || expr[0] == '\'') && expr[expr.Length - 1] == expr[0] && expr.IndexOf(expr[0], 1) == expr.Length - 1)
                return expr.Substring(1, expr.Length - 2);
            if (expr.Equals(".T.", StringComparison.OrdinalIgnoreCase)) return true;
            if (expr.Equals(".F.", StringComparison.OrdinalIgnoreCase)) return false;
            if (expr.StartsWith("{^") && expr.EndsWith("}"))
                return DateTime.Parse(expr.Substring(2, expr.Length - 3), CultureInfo.InvariantCulture);
            decimal number;
            // Numbers become decimal. The regex allows only a minus sign, digits and a fraction,
            // so 1,000, +5 and 1e3 are refused; they fall through to a variable lookup, which
            // throws.
            if (Regex.IsMatch(expr, @"^-?\d+(\.\d+)?$") && decimal.TryParse(expr, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                return number;
            // Arguments are evaluated left to right before the target, so o.CheckNip(x) evaluates
            // x, then o. A name without a dot goes to the built-in functions.
            var call = Regex.Match(expr, @"^([A-Za-z_][\w.]*)\((.*)\)$", RegexOptions.Singleline);
            if (call.Success)
            {
                string name = call.Groups[1].Value;
                object[] args = splitArgs(call.Groups[2].Value).Select(eval).ToArray();
                int dot = name.LastIndexOf('.');
                if (dot < 0) return function(name, args);
                return invoke(eval(name.Substring(0, dot)), name.Substring(dot + 1), args);
            }
            var path = expr.Split('.');
            object value;
            if (!vars.TryGetValue(path[0], out value)) throw new Exception("Variable '" + path[0] + "' is not found.");
            foreach (var member in path.Skip(1))
                value = findProperty(value, member).GetValue(value);
            return value;
        }

        /// <summary>
        /// Arguments are cast to string, so passing a number where a file name or ProgId belongs
        /// throws an InvalidCastException.
        /// </summary>
        private object function(string name, object[] args)
        {
            switch (name.ToUpperInvariant())
            {
                case "CREATEOBJECT": return createObject((string)args[0]);
                case "FILETOSTR": return File.ReadAllText((string)args[0], Encoding.Default);
                case "STRTOFILE":
                    File.WriteAllText((string)args[1], Convert.ToString(args[0], CultureInfo.InvariantCulture), Encoding.Default);
                    return null;
                default: throw new Exception("Unknown function " + name);
            }
        }

        /// <summary>COM CreateObject: the class whose [ProgId] (or full name) matches, in the BrineNor assemblies.</summary>
        private static object createObject(string progId)
        {
            // Every BrineNor.*.dll in the base directory is loaded and searched. The first type
            // whose ProgId or full name matches exactly is created through its public
            // parameterless constructor, and GetFiles sets no order among the files.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(dir, "BrineNor.*.dll"))
            {
                foreach (var t in Assembly.LoadFrom(file).GetTypes())
                {
                    var attr = t.GetCustomAttribute<ProgIdAttribute>();
                    if ((attr != null && attr.Value == progId) || t.FullName == progId)
                        return Activator.CreateInstance(t);
                }
            }
            throw new Exception("Class definition " + progId + " is not found.");
        }

        private static object invoke(object target, string name, object[] args)
        {
            // A candidate has the name in any case and at least as many parameters as arguments,
            // with every extra parameter optional. The fewest defaulted parameters wins, then the
            // fewest arguments that don't fit. With F(string) and F(string, bool b = false),
            // F("x") takes the first; with F(int) and F(string), F(5) takes F(int), because a
            // decimal fits a primitive.
            var methods = target.GetType().GetMethods()
                .Where(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                    && m.GetParameters().Length >= args.Length
                    && m.GetParameters().Skip(args.Length).All(p => p.IsOptional))
                .OrderBy(m => m.GetParameters().Length - args.Length)
                .ThenBy(m => m.GetParameters().Zip(args, (p, a) => fits(a, p.ParameterType) ? 0 : 1).Sum())
                .ToList();
            if (methods.Count == 0) throw new Exception("Unknown member " + name + ".");
            var pars = methods[0].GetParameters();
            // Supplied arguments are converted to the parameter types; omitted trailing parameters
            // take their declared defaults.
            var values = pars.Select((p, i) => i < args.Length ? convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
            try
            {
                return methods[0].Invoke(target, values);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        private static bool fits(object value, Type type)
        {
            // Numbers written in a script are decimal, so a decimal fits any primitive parameter,
            // bool included, and null fits every type.
            return value == null || type.IsInstanceOfType(value) || (value is decimal && type.IsPrimitive);
        }

        private static PropertyInfo findProperty(object o, string name)
        {
            if (o == null) throw new Exception("Object is null.");
            var p = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p == null) throw new Exception("Property " + name + " is not found.");
            return p;
        }

        private static object convert(object value, Type type)
        {
            // Other values go through Convert.ChangeType, which rounds to even for integers (2.5
            // gives 2, 3.5 gives 4) and throws for types that are not IConvertible.
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (type == typeof(DateTime) && value is string) return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private void print(object value)
        {
            // Strings are enumerable but print whole; other collections print one item per line.
            if (value is string || value == null || !(value is IEnumerable))
            {
                output.WriteLine(format(value));
                return;
            }
            foreach (var item in (IEnumerable)value) output.WriteLine(format(item));
        }

        private static string format(object value)
        {
            if (value == null) return ".NULL.";
            if (value is bool) return (bool)value ? ".T." : ".F.";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is string || value.GetType().IsPrimitive || value is decimal)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is IEnumerable) return value.ToString();
            // Objects with public properties print as a Name=value list with each value formatted
            // recursively, for example A=1, B=.T.
            var props = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            if (props.Length == 0) return value.ToString();
            return string.Join(", ", props.Select(p => p.Name + "=" + format(p.GetValue(value))));
        }

        private static string stripComment(string line)
        {
            char quote = '\0';
            // The loop stops one character short because it reads line[i + 1]. Quote tracking
            // keeps && inside literals, so ? "a && b" && note keeps ? "a && b".
            for (int i = 0; i < line.Length - 1; i++)
            {
                char c = line[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '"' || c == '\'') quote = c;
                else if (c == '&' && line[i + 1] == '&') return line.Substring(0, i);
            }
            return line;
        }

        /// <summary>Splits a comma-separated list, leaving commas inside quotes, brackets and braces.</summary>
        private static List<string> splitArgs(string s)
        {
            var list = new List<string>();
            // Only commas outside quotes and at depth 0 split the list, so f(a, b), c gives f(a,
            // b) and c. Blank input gives an empty list, so f() passes no arguments.
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '"' || c == '\'') quote = c;
                else if (c == '(' || c == '{') depth++;
                else if (c == ')' || c == '}') depth--;
                else if (c == ',' && depth == 0)
                {
                    list.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            if (s.Trim() != "") list.Add(s.Substring(start));
            return list;
        }
    }
}
