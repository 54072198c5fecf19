/*
 * Red-type enhancement settings: two double weights and four integer parameters.
 */
namespace AldeZo;

public struct ST_REDTYPE_ENHANCE
{
    public double dWeightRed;
    public double dWeightWhite;
    public int nWeightMedian;
    public int nWeightDialate;
    public int nWeightSmooth;
    public int nMinimum;
};
