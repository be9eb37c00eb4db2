// The engine's part, as a stand-in: creates the context and the node, applies Name=Value arguments
// to the node's parameters and inputs by property name, runs Execute and prints the outputs it set;
// then each line read from standard input sets one input or parameter and runs one more Execute.
// The persisted values (trial start) are kept in node-persistence.txt in the working directory.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using evrelia.Logic.FroniusInverter;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

NodeContext context = new NodeContext("node-persistence.txt");
Node node = new Node(context);
// The engine's configuration for this stand-in: the device is on this machine unless told otherwise.
node.IPAdresse.Value = "127.0.0.1";
ValueObject[] outputs = typeof(Node).GetProperties()
    .Where(p => p.GetCustomAttribute<OutputAttribute>() != null)
    .Select(p => (ValueObject)p.GetValue(node)).ToArray();
foreach (string arg in args) Apply(arg);
Run();
string line;
while ((line = Console.ReadLine()) != null)
    if (line.Trim().Length > 0 && Apply(line.Trim())) Run();
return 0;

bool Apply(string assignment)
{
    int eq = assignment.IndexOf('=');
    PropertyInfo property = eq > 0 ? typeof(Node).GetProperty(assignment.Substring(0, eq).Trim()) : null;
    if (property == null || property.GetCustomAttribute<OutputAttribute>() != null)
    {
        Console.WriteLine("Unknown parameter or input: " + assignment + " (expected Name=Value)");
        return false;
    }
    PropertyInfo valueProperty = property.PropertyType.GetProperty("Value");
    try
    {
        object value = Convert.ChangeType(assignment.Substring(eq + 1).Trim(), valueProperty.PropertyType, CultureInfo.InvariantCulture);
        valueProperty.SetValue(property.GetValue(node), value);
        return true;
    }
    catch (Exception e) when (e is FormatException || e is OverflowException || e is TargetInvocationException)
    {
        Console.WriteLine("Refused: " + (e.InnerException ?? e).Message);
        return false;
    }
}

void Run()
{
    foreach (ValueObject value in context.Execute(node).Where(outputs.Contains))
        Console.WriteLine(value.Name + " = " + Convert.ToString(value.BoxedValue, CultureInfo.InvariantCulture) +
            (string.IsNullOrEmpty(value.Unit) ? "" : " " + value.Unit));
    Console.WriteLine("--");
}
