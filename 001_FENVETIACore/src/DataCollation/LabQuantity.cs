/*
 * Classifies a channel by substring tests on its lower-cased name and unit, and gives each
 * Quantity a lower-case noun for report text. The first rule that matches wins, so the order of
 * the tests sets priority between quantities.
 */
#nullable disable
namespace FENVETIA.Core.DataCollation
{
    public static class LabQuantity
    {
        public static Quantity Guess(string name, string unit, double[] v)
        {
            // Null name or unit become empty strings. The ordinal sign "º" is replaced with the
            // degree sign so "ºC" matches "°c".
            string n = (name ?? "").ToLowerInvariant(), u = (unit ?? "").ToLowerInvariant().Replace("º", "°");
            // Temperature is tested first, so a channel named "rotor temp" counts as temperature,
            // not speed. The units "c" and "k" match only when exact.
            if (u.Contains("°c") || u == "c" || u.Contains("degc") || u.Contains("°f") || u == "k" || n.Contains("temp") || n.Contains("thermo")) return Quantity.Temperature;
            // A bare "g" unit counts as speed only when the name also contains "force".
            if (u.Contains("rpm") || u.Contains("rcf") || u == "xg" || (u == "g" && n.Contains("force")) || n.Contains("speed") || n.Contains("rpm") || n.Contains("rotor")) return Quantity.Speed;
            // Gas is judged by name only and comes before humidity and pressure, so "CO2 pressure"
            // with unit "%" is Gas.
            if (n.Contains("co2") || n.Contains("co₂") || n.Contains("o2") || n.Contains("oxygen") || n.Contains("n2")) return Quantity.Gas;
            if (n.Contains("humid") || (n.Contains("rh") && u.Contains("%")) || u.Contains("%rh")) return Quantity.Humidity;
            // The "pa" test also catches "kpa", "hpa" and "mpa".
            if (u.Contains("bar") || u.Contains("psi") || u.Contains("pa") || u.Contains("mmhg") || n.Contains("pressure")) return Quantity.Pressure;
            if (u.Contains("ml/min") || u.Contains("l/min") || u.Contains("ul/min") || u.Contains("µl/min") || u.Contains("ml/h") || n.Contains("flow")) return Quantity.Flow;
            // Light is the last specific rule and uses short substrings such as "cd" and "nm", so
            // it is reached only after every other rule has failed.
            if (u.Contains("lux") || u.Contains("lx") || u.Contains("mw") || u.Contains("µw") || u.Contains("w/m") || u.Contains("cd") || n.Contains("intensity") || n.Contains("light") || n.Contains("irradiance") || n.Contains("lamp") || n.Contains("led") || n.Contains("nm")) return Quantity.Light;
            return Quantity.Other;
        }
        public static string Noun(Quantity q)
        {
            switch (q)
            {
                case Quantity.Temperature: return "temperature";
                case Quantity.Speed: return "speed";
                case Quantity.Gas: return "gas level";
                case Quantity.Humidity: return "humidity";
                case Quantity.Pressure: return "pressure";
                case Quantity.Flow: return "flow";
                case Quantity.Light: return "light output";
                // Quantity.Other and any unlisted value read as "value".
                default: return "value";
            }
        }
    }
}
