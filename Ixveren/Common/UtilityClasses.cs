/*
 * Attaches display strings to enum members through the StringValue attribute and converts both
 * ways between members and those strings. Also converts between frequency in THz, wavelength in nm
 * and ITU D channel names.
 */
using System;
using System.Reflection;

namespace Ixveren.Common
{
    public class StringValue : System.Attribute
    {
        private string _value;

        public StringValue(string value)
        {
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }

    }

    public static class StringEnum
    {
        public static string GetStringValue(this Enum value)
        {
            string output = null;
            FieldInfo fi = value.GetType().GetField(value.ToString());

            StringValue[] attrs =
               fi.GetCustomAttributes(typeof(StringValue),
                                       false) as StringValue[];
            // Returns null when the member has no StringValue; only the first attribute is used.
            if (attrs.Length > 0)
            {
                output = attrs[0].Value;
            }

            return output;
        }

        public static T GetEnum<T>(string stringValue)
        {
            T output = default(T);
            try
            {
                foreach (Enum val in Enum.GetValues(typeof(T)))
                {

                    string outVal = GetStringValue(val);
                    // There is no break, so if several members share the string the last match
                    // wins. With no match, or after a caught ArgumentException, default(T) is
                    // returned.
                    if (stringValue == outVal)
                        output = (T)Enum.Parse(typeof(T), val.ToString());
                }
            }
            catch (ArgumentException)
            {

            }
            return output;
        }

    }

    public static class Units
    {
        /// <summary>
        /// C The speed of light in meters per second
        /// </summary>
        private const double C_METERS_PER_SECOND = 299792458.0;
        /// <summary>
        /// Speed of light in km/s
        /// </summary>
        private const double C_KM_PER_SECOND = 299792.458;

        public static double FrequencyTHzToWavelengthNM(double freqTHz)
        {
            // Dividing c in km/s by THz gives nm, so 193.1 THz gives about 1552.52 nm;
            // non-positive input returns 0.
            return (freqTHz <= 0) ? 0 : C_KM_PER_SECOND / freqTHz;
        }

        public static double WavelengthNMToFrequencyTHz(double wavelengthNM)
        {
            return (wavelengthNM <= 0) ? 0 : C_KM_PER_SECOND / wavelengthNM;
        }

        //ITU standard for D channels
        public static String FrequencyTHzToITUChannel(double freqTHz)
        {
            String retval = "";
            if (freqTHz >= 190.0 && freqTHz < 200.0)
            {
                // The channel is hundredths of a THz above 190, so 192.1 gives D210, then the
                // trailing zero is dropped to give D21. Input outside 190-200 THz returns an empty
                // string.
                retval = String.Format("D{0:000}", Math.Round(100 * (freqTHz - 190)));
                if (retval.EndsWith("0"))
                {
                    retval = retval.Substring(0, retval.Length - 1);
                }
            }

            return retval;
        }
    }
}
