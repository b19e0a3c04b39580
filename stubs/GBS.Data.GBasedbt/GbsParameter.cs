// Stand-in for the GBase 8s driver's parameter: an Npgsql parameter that also carries its GbsType.
using Npgsql;
using NpgsqlTypes;

namespace GBS.Data.GBasedbt
{
    public class GbsParameter : NpgsqlParameter
    {
        private GbsType _gbsType;

        public GbsType GbsType
        {
            get => _gbsType;
            set
            {
                _gbsType = value;
                if (value is GbsType.Text or GbsType.Clob)
                {
                    NpgsqlDbType = NpgsqlDbType.Text;
                }
                else if (value is GbsType.Byte or GbsType.Blob)
                {
                    NpgsqlDbType = NpgsqlDbType.Bytea;
                }
                else if (value is GbsType.DateTime or GbsType.Date)
                {
                    NpgsqlDbType = value == GbsType.Date ? NpgsqlDbType.Date : NpgsqlDbType.Timestamp;
                }
            }
        }
    }
}
