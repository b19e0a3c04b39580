// Stand-in for the GBase 8s driver's provider type enumeration.
namespace GBS.Data.GBasedbt
{
    public enum GbsType
    {
        Char,
        VarChar,
        LVarChar,
        Text,
        Clob,
        SmallFloat,
        Float,
        Decimal,
        Date,
        DateTime,
        Byte,
        Blob,
    }
}
