/*
 * Declares the enumerations for data collation: the steps from Import to Present, the profile
 * kinds, the measured quantities, four severity levels and issue kinds such as Spike and Gap.
 * Light appears separately in ProfileKind and Quantity.
 */
namespace FENVETIA.Core.DataCollation
{
    public enum CollationStep
    {
        Import,
        Organise,
        Validate,
        Collate,
        Analyse,
        Visualise,
        Present
    }

    public enum ProfileKind
    {
        General,
        ThermalCycler,
        ColdStorage,
        Incubator,
        Centrifuge,
        Light,
        Pump
    }

    public enum Quantity
    {
        Temperature,
        Speed,
        Gas,
        Humidity,
        Pressure,
        Flow,
        Light,
        Other
    }

    public enum Severity { Info, Pass, Check, Fail }

    public enum IssueKind
    {
        Settling,
        Removal,
        Impossible,
        Spike,
        Gap,
        TimeOrder,
        Missing,
        FlatLine,
        ShortLog
    }
}
