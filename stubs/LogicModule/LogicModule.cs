// STAND-IN for the logic engine's node SDK (LogicModule.*), which cannot be had here. It holds only
// the members that Node.cs calls, plus a small engine side so that the node runs outside the engine:
// NodeContext hands out a type service and a file-backed persistence service, and runs one cycle
// (Execute, then WasSet of every value is cleared). Int limits and enum lists are enforced when a
// value is written, as the engine's editor refuses such values.
using System;
using System.Collections.Generic;
using System.IO;
using LogicModule.ObjectModel.TypeSystem;

namespace LogicModule.Nodes.Helpers
{
    public static class ObjectExtensions
    {
        public static void ThrowIfNull(this object value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
        }
    }
}

namespace LogicModule.ObjectModel
{
    public interface INodeContext
    {
        T GetService<T>();
    }

    public abstract class LogicNodeBase
    {
        protected LogicNodeBase(INodeContext context)
        {
        }

        public abstract void Execute();
    }

    public interface IPersistenceService
    {
        string GetValue(LogicNodeBase node, string key);
        void SetValue(LogicNodeBase node, string key, string value);
    }

    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public abstract class PortAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    public sealed class ParameterAttribute : PortAttribute
    {
    }

    public sealed class InputAttribute : PortAttribute
    {
        public bool IsInput { get; set; } = true;
    }

    public sealed class OutputAttribute : PortAttribute
    {
    }

    // ---------------------------------- engine side ----------------------------------------

    public class NodeContext : INodeContext
    {
        private readonly TypeService typeService = new TypeService();
        private readonly FilePersistenceService persistenceService;

        public NodeContext(string persistenceFile)
        {
            persistenceService = new FilePersistenceService(persistenceFile);
        }

        public T GetService<T>()
        {
            foreach (object service in new object[] { typeService, persistenceService })
                if (service is T) return (T)service;
            return default(T);
        }

        /// <summary>
        /// One engine cycle: runs Execute, returns the values that were set up to its end (in
        /// creation order) and clears WasSet on every value.
        /// </summary>
        public List<ValueObject> Execute(LogicNodeBase node)
        {
            node.Execute();
            List<ValueObject> set = typeService.Created.FindAll(v => v.WasSet);
            typeService.Created.ForEach(v => v.ClearWasSet());
            return set;
        }
    }

    /// <summary>Keeps the node's persisted values in a text file, one "node/key TAB value" a line.</summary>
    public class FilePersistenceService : IPersistenceService
    {
        private readonly string path;

        public FilePersistenceService(string path)
        {
            this.path = path;
        }

        public string GetValue(LogicNodeBase node, string key)
        {
            string value;
            return Load().TryGetValue(node.GetType().FullName + "/" + key, out value) ? value : null;
        }

        public void SetValue(LogicNodeBase node, string key, string value)
        {
            Dictionary<string, string> values = Load();
            values[node.GetType().FullName + "/" + key] = value;
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> entry in values) lines.Add(entry.Key + "\t" + entry.Value);
            Io(() => File.WriteAllLines(path, lines));
        }

        private Dictionary<string, string> Load()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            Io(() =>
            {
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
            });
            return values;
        }

        private void Io(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new CommunicationException("Persistence file " + path + ": " + e.Message, e);
            }
        }
    }
}

namespace LogicModule.ObjectModel.TypeSystem
{
    public interface ITypeService
    {
        StringValueObject CreateString(string type, string name, string defaultValue);
        IntValueObject CreateInt(string type, string name, int defaultValue);
        BoolValueObject CreateBool(string type, string name, bool defaultValue);
        DoubleValueObject CreateDouble(string type, string name, double defaultValue, string unit);
        EnumValueObject CreateEnum(string type, string name, string[] allowedValues);
    }

    public abstract class ValueObject
    {
        public string Name { get; set; }
        public string Unit { get; protected set; }
        public bool HasValue { get; protected set; }
        public bool WasSet { get; protected set; }
        public abstract object BoxedValue { get; }

        internal void ClearWasSet()
        {
            WasSet = false;
        }
    }

    public abstract class ValueObject<T> : ValueObject
    {
        private T value;

        protected ValueObject(string name)
        {
            Name = name;
        }

        /// <summary>A default counts as a value but not as set.</summary>
        protected ValueObject(string name, T defaultValue) : this(name)
        {
            value = defaultValue;
            HasValue = true;
        }

        public T Value
        {
            get { return value; }
            set
            {
                Check(value);
                this.value = value;
                HasValue = true;
                WasSet = true;
            }
        }

        public override object BoxedValue
        {
            get { return value; }
        }

        protected virtual void Check(T newValue)
        {
        }
    }

    public class StringValueObject : ValueObject<string>
    {
        public StringValueObject(string name, string defaultValue) : base(name, defaultValue)
        {
        }
    }

    public class BoolValueObject : ValueObject<bool>
    {
        public BoolValueObject(string name, bool defaultValue) : base(name, defaultValue)
        {
        }
    }

    public class DoubleValueObject : ValueObject<double>
    {
        public DoubleValueObject(string name, double defaultValue, string unit) : base(name, defaultValue)
        {
            Unit = unit;
        }
    }

    public class IntValueObject : ValueObject<int>
    {
        public IntValueObject(string name, int defaultValue) : base(name, defaultValue)
        {
        }

        public int? MinValue { get; set; }
        public int? MaxValue { get; set; }

        protected override void Check(int newValue)
        {
            if (newValue < (MinValue ?? int.MinValue) || newValue > (MaxValue ?? int.MaxValue))
                throw new ArgumentException(Name + ": " + newValue + " is outside " + MinValue + ".." + MaxValue);
        }
    }

    public class EnumValueObject : ValueObject<string>
    {
        private readonly string[] allowedValues;

        public EnumValueObject(string name, string[] allowedValues) : base(name)
        {
            this.allowedValues = allowedValues;
        }

        protected override void Check(string newValue)
        {
            if (Array.IndexOf(allowedValues, newValue) < 0)
                throw new ArgumentException(Name + ": '" + newValue + "' is not one of: " + string.Join(", ", allowedValues));
        }
    }

    /// <summary>Creates the node's values and remembers them, so the engine can clear WasSet.</summary>
    public class TypeService : ITypeService
    {
        internal readonly List<ValueObject> Created = new List<ValueObject>();

        public StringValueObject CreateString(string type, string name, string defaultValue)
        {
            return Add(new StringValueObject(name, defaultValue));
        }

        public IntValueObject CreateInt(string type, string name, int defaultValue)
        {
            return Add(new IntValueObject(name, defaultValue));
        }

        public BoolValueObject CreateBool(string type, string name, bool defaultValue)
        {
            return Add(new BoolValueObject(name, defaultValue));
        }

        public DoubleValueObject CreateDouble(string type, string name, double defaultValue, string unit)
        {
            return Add(new DoubleValueObject(name, defaultValue, unit));
        }

        public EnumValueObject CreateEnum(string type, string name, string[] allowedValues)
        {
            return Add(new EnumValueObject(name, allowedValues));
        }

        private T Add<T>(T value) where T : ValueObject
        {
            Created.Add(value);
            return value;
        }
    }
}
