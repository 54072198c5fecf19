/*
 * Three integer levels for one histogram channel: highlight, midtone and shadow.
 */
namespace AldeZo;

public struct ST_HISTOGRAM_CHANNEL
{
    public int nHighlight;
    public int nMidtone;
    public int nShadow;
};
