/*
 * Declares Affinity and Rank; their default zero values are None and Gestr.
 */
namespace MidgardPlus.Lodge
{
    public enum Affinity { None, Styrkr, Hamr, Skot, Smid, Stjorn, Odr }
    public enum Rank { Gestr, Sveinn, Veidimadr, Drengr, Meistari }
}
