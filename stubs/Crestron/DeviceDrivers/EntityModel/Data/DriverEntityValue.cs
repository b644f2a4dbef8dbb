// Stand-in for the Crestron Home driver SDK (not available here): the value type of the entity model.
using System;
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>One value passed between a driver and the host.</summary>
    public struct DriverEntityValue
    {
        /// <summary>Wraps a value.</summary>
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        /// <summary>The plain value.</summary>
        public object Value { get; }

        /// <summary>The value converted to T; default(T) for null.</summary>
        public T GetValue<T>()
        {
            if (Value == null)
            {
                return default(T);
            }

            return Value is T same ? same : (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>The value's text; empty for null.</summary>
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
