/*
 * A date and time split into six integer fields, from seconds up to year.
 */
namespace AldeZo;

public struct ST_IL_DATETIME
{
    public int nSec;
    public int nMin;
    public int nHour;
    public int nMDay;
    public int nMonth;
    public int nYear;
};
