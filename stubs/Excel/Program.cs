// Stand-in for Excel: loads the add-in, puts its commands in a menu, evaluates the formulas typed on
// standard input into cells A1, A2, ... and recalculates the cells whose RTD topics a refresh
// changed, as Excel does.
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

static class Program
{
    /// <summary>
    /// Stands for Excel's calculation thread: typed lines and refreshes are handled one at a time.
    /// </summary>
    static readonly object _calculation = new object();
    static readonly List<string> _formulas = new List<string>();
    static readonly Dictionary<string, MethodInfo> _functions = new Dictionary<string, MethodInfo>();

    static void Main()
    {
        Assembly addIn = Assembly.Load("YoctoRTDServer");
        IExcelAddIn instance = (IExcelAddIn)Activator.CreateInstance(addIn.GetTypes().First(t => typeof(IExcelAddIn).IsAssignableFrom(t)));
        instance.AutoOpen();

        Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>();
        foreach (MethodInfo method in addIn.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
        {
            ExcelCommandAttribute command = method.GetCustomAttribute<ExcelCommandAttribute>();
            ExcelFunctionAttribute function = method.GetCustomAttribute<ExcelFunctionAttribute>();
            if (command != null)
            {
                Console.WriteLine("Menu " + command.MenuName + " > " + command.MenuText);
                commands[command.MenuText] = method;
            }
            if (function != null)
            {
                _functions[function.Name] = method;
            }
        }
        Console.WriteLine("Functions: " + string.Join(", ", _functions.Keys));

        XlCall.Refreshed += cells =>
        {
            lock (_calculation)
            {
                foreach (int cell in cells.OrderBy(c => c))
                {
                    Calculate(cell);
                }
            }
        };
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            lock (_calculation)
            {
                MethodInfo command;
                if (line.StartsWith("="))
                {
                    _formulas.Add(line);
                    Calculate(_formulas.Count - 1);
                }
                else if (commands.TryGetValue(line.Trim(), out command))
                {
                    command.Invoke(null, null);
                }
            }
        }

        lock (_calculation)
        {
            XlCall.CloseRtdServers();
            instance.AutoClose();
        }
    }

    /// <summary>
    /// Evaluates the formula of cell A(cell + 1) and prints its value.
    /// </summary>
    static void Calculate(int cell)
    {
        Match formula = Regex.Match(_formulas[cell], @"^=\s*(\w+)\s*\((.*)\)\s*$");
        MethodInfo function;
        object value;
        if (!formula.Success || !_functions.TryGetValue(formula.Groups[1].Value, out function))
        {
            value = "#NAME?";
        }
        else
        {
            List<string> texts = Arguments(formula.Groups[2].Value);
            object[] arguments = function.GetParameters()
                .Select((p, i) => Argument(i < texts.Count ? texts[i] : "", p.ParameterType))
                .ToArray();
            // so that a refresh of the topics this cell reads recalculates it
            XlCall.Caller = cell;
            try
            {
                value = function.Invoke(null, arguments);
            }
            catch (TargetInvocationException e)
            {
                value = ExcelIntegration.HandleUnhandledException(e.InnerException);
            }
        }
        Console.WriteLine("A" + (cell + 1) + ": " + Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Splits an argument list at the commas outside double quotes.
    /// </summary>
    static List<string> Arguments(string list)
    {
        List<string> texts = new List<string>();
        bool quoted = false;
        int start = 0;
        for (int i = 0; i <= list.Length; i++)
        {
            if (i == list.Length || (list[i] == ',' && !quoted))
            {
                texts.Add(list.Substring(start, i - start).Trim());
                start = i + 1;
            }
            else if (list[i] == '"')
            {
                quoted = !quoted;
            }
        }
        return texts;
    }

    /// <summary>
    /// As Excel passes it: quoted text as a string, a number as a double, and an omitted argument
    /// as ExcelMissing, or "" for a string parameter, which also takes a number as its text.
    /// </summary>
    static object Argument(string text, Type type)
    {
        double number;
        object value = text;
        if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
        {
            value = text.Substring(1, text.Length - 2);
        }
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
        {
            value = number;
        }
        else if (text == "")
        {
            value = ExcelMissing.Value;
        }
        if (type == typeof(string))
        {
            return value is ExcelMissing ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        return value;
    }
}
