// Stand-in for the patient-simulator host's SDK, which can't be had here: only the members the
// plug-in calls. Every manikin is attached to the one running session of the process; the host (or
// a test) puts the scenario's user defined variables and starting vitals into Session.Current
// before the plug-in starts. Values raise their change events only on a real change, and triggered
// events and comments are written to the console, one line each: that is the session log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace LaerdalSimulatorAPI
{
    public interface IPlugin
    {
        void Create();
        void SetupParameters();
        object Content { get; }
        string DisplayName { get; }
        void PrepareToClose();
    }

    public static class SessionLog
    {
        public enum CorrectnessEnum { NotApplicable, True, False }
    }

    public enum UserDefinedVariableTypeEnum { Bool, Integer, Double, String }

    public interface IValueChanged
    {
        event PropertyChangedEventHandler ValueChanged;
    }

    public interface IValue<T>
    {
        T Value { get; set; }
    }

    public interface IParameterAppValue<T> : IValue<T>, IValueChanged { }

    public interface IParameterAppEventBool : IValue<bool> { }

    public interface IParameterAppEnum<T> where T : struct
    {
        T? Value { get; }
        T EnumValue { get; set; }
    }

    public interface IUserDefinedVariable
    {
        string Name { get; }
        UserDefinedVariableTypeEnum Type { get; }
        string StringValue { get; }
        bool IsSubscribed { get; set; }
        event PropertyChangedEventHandler StringValueChanged;
    }

    public interface IUserDefinedVariableString : IUserDefinedVariable { string Value { get; set; } }
    public interface IUserDefinedVariableBool : IUserDefinedVariable { bool Value { get; set; } }
    public interface IUserDefinedVariableInteger : IUserDefinedVariable { int Value { get; set; } }
    public interface IUserDefinedVariableDouble : IUserDefinedVariable { double Value { get; set; } }

    public interface IManikin
    {
        void Initialize();
        IEnumerable<IUserDefinedVariable> GetUserDefinedVariables();
        IUserDefinedVariableString AddUserDefinedVariable(string name, string value);
        IParameterAppValue<T> GetParameterAppValue<T>(string name);
        IParameterAppEventBool GetParameterAppEventBool(string name);
        IParameterAppEnum<T> GetParameterAppEnum<T>(string name) where T : struct;
        void TriggerEvent(string name);
        void AddComment(string comment, SessionLog.CorrectnessEnum correctness);
    }

    public static class Tools
    {
        public static IManikin CreateManikin()
        {
            return new Manikin();
        }
    }

    /// <summary>The running session: its variables and its parameters by name.</summary>
    public class Session
    {
        public static Session Current { get; private set; } = new Session();

        public readonly List<IUserDefinedVariable> Variables = new List<IUserDefinedVariable>();
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        /// <summary>Begins a new session in place of the running one.</summary>
        public static Session Start()
        {
            Current = new Session();
            return Current;
        }

        /// <summary>The parameter of that name, made when first asked for.</summary>
        internal P GetOrAdd<P>(string name) where P : new()
        {
            lock (parameters)
            {
                if (!parameters.TryGetValue(name, out object parameter))
                    parameters[name] = parameter = new P();
                return (P)parameter;
            }
        }

        public ParameterValue<T> Parameter<T>(string name)
        {
            return GetOrAdd<ParameterValue<T>>(name);
        }
    }

    public class ParameterValue<T> : IParameterAppValue<T>
    {
        // A text parameter starts empty, as the host's do; others at T's default.
        T value = typeof(T) == typeof(string) ? (T)(object)"" : default(T);
        public event PropertyChangedEventHandler ValueChanged;

        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ValueChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
            }
        }
    }

    public class EventBool : ParameterValue<bool>, IParameterAppEventBool { }

    public class EnumParameter<T> : ParameterValue<T>, IParameterAppEnum<T> where T : struct
    {
        T? IParameterAppEnum<T>.Value { get { return Value; } }
        public T EnumValue { get { return Value; } set { Value = value; } }
    }

    public abstract class UserDefinedVariable<T> : IUserDefinedVariable
    {
        T value;

        protected UserDefinedVariable(string name, T value)
        {
            Name = name;
            this.value = value;
        }

        public string Name { get; }
        public abstract UserDefinedVariableTypeEnum Type { get; }
        public bool IsSubscribed { get; set; }
        public event PropertyChangedEventHandler StringValueChanged;

        public string StringValue
        {
            get { return Convert.ToString(value, CultureInfo.InvariantCulture); }
        }

        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                StringValueChanged?.Invoke(this, new PropertyChangedEventArgs("StringValue"));
            }
        }
    }

    public class StringVariable : UserDefinedVariable<string>, IUserDefinedVariableString
    {
        public StringVariable(string name, string value) : base(name, value) { }
        public override UserDefinedVariableTypeEnum Type { get { return UserDefinedVariableTypeEnum.String; } }
    }

    public class BoolVariable : UserDefinedVariable<bool>, IUserDefinedVariableBool
    {
        public BoolVariable(string name, bool value) : base(name, value) { }
        public override UserDefinedVariableTypeEnum Type { get { return UserDefinedVariableTypeEnum.Bool; } }
    }

    public class IntegerVariable : UserDefinedVariable<int>, IUserDefinedVariableInteger
    {
        public IntegerVariable(string name, int value) : base(name, value) { }
        public override UserDefinedVariableTypeEnum Type { get { return UserDefinedVariableTypeEnum.Integer; } }
    }

    public class DoubleVariable : UserDefinedVariable<double>, IUserDefinedVariableDouble
    {
        public DoubleVariable(string name, double value) : base(name, value) { }
        public override UserDefinedVariableTypeEnum Type { get { return UserDefinedVariableTypeEnum.Double; } }
    }

    class Manikin : IManikin
    {
        Session session;

        /// <summary>Attaches the manikin to the running session.</summary>
        public void Initialize()
        {
            session = Session.Current;
        }

        public IEnumerable<IUserDefinedVariable> GetUserDefinedVariables()
        {
            return session.Variables;
        }

        public IUserDefinedVariableString AddUserDefinedVariable(string name, string value)
        {
            StringVariable variable = new StringVariable(name, value);
            session.Variables.Add(variable);
            return variable;
        }

        public IParameterAppValue<T> GetParameterAppValue<T>(string name)
        {
            return session.Parameter<T>(name);
        }

        public IParameterAppEventBool GetParameterAppEventBool(string name)
        {
            return session.GetOrAdd<EventBool>(name);
        }

        public IParameterAppEnum<T> GetParameterAppEnum<T>(string name) where T : struct
        {
            return session.GetOrAdd<EnumParameter<T>>(name);
        }

        public void TriggerEvent(string name)
        {
            Console.WriteLine("Event: " + name);
        }

        public void AddComment(string comment, SessionLog.CorrectnessEnum correctness)
        {
            Console.WriteLine("Comment (" + correctness + "): " + comment);
        }
    }
}
