/*
 * Values for an RMI parameter type, numbered from 0 in declaration order.
 */
namespace ActivityMonitor01
{
    public enum RMITYPES
    {
        RMI_PARAMTYPE_BYTE,
        RMI_PARAMTYPE_WORD,
        RMI_PARAMTYPE_DWORD,
        RMI_PARAMTYPE_LONGLONG,
        RMI_PARAMTYPE_FLOAT,
        RMI_PARAMTYPE_DOUBLE,
        RMI_PARAMTYPE_PBYTE
    }
}
