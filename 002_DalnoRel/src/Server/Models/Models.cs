/*
 * Defines enums that serialize to JSON as strings, plus fixed wire constants: a protocol version
 * string, a JSON-RPC error code and two timing-path labels. Step status goes through its own
 * converter, while the unit enum uses a name-based string converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models
{
    // ==================== Enums ====================

    [JsonConverter(typeof(StepStatusJsonConverter))]
    public enum StepStatus
    {
        Ok,
        Failed,
        Warning,
        /// <summary>A replayed record carried no status.</summary>
        Unknown,
        /// <summary>Same value as Ok; camelCase writes both as "ok".</summary>
        OK = Ok
    }

    [JsonConverter(typeof(DocumentUnitSystemJsonConverter))]
    public enum DocumentUnitSystem
    {
        None,
        Angstroms,
        Nanometers,
        Microns,
        Millimeters,
        Centimeters,
        Decimeters,
        Meters,
        Dekameters,
        Hectometers,
        Kilometers,
        Megameters,
        Gigameters,
        Microinches,
        Mils,
        Inches,
        Feet,
        Yards,
        Miles,
        PrinterPoints,
        PrinterPicas,
        NauticalMiles,
        AstronomicalUnits,
        LightYears,
        Parsecs,
        CustomUnits,
        Unset
    }

    public sealed class DocumentUnitSystemJsonConverter : JsonStringEnumConverter
    {
        /// <summary>
        /// A null naming policy writes each unit name as declared ("Millimeters" stays
        /// "Millimeters"), and allowIntegerValues false makes a JSON number fail to read instead of
        /// being cast to the enum, so the wire text depends on names and not on numeric values.
        /// </summary>
        public DocumentUnitSystemJsonConverter() : base(namingPolicy: null, allowIntegerValues: false) { }
    }

    // ==================== Constants ====================

    public static class WireProtocol
    {
        public const string Version = "9.0.0";
    }

    public static class JsonRpcErrorCodes
    {
        /// <summary>
        /// Falls in the range -32000 to -32099 that JSON-RPC 2.0 leaves for implementation-defined
        /// server errors.
        /// </summary>
        public const int PluginBusy = -32001;
    }

    // ==================== Finalize timing path ====================

    public static class FinalizeTimingPaths
    {
        public const string OffThread = "off_thread";

        public const string OnThread = "on_thread";
    }
}
