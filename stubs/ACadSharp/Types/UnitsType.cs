// Stand-in for the ACadSharp library, written from NordaVex's callers: the $INSUNITS codes.
namespace ACadSharp.Types.Units;

public enum UnitsType : short
{
    Unitless = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
    Yards = 10, Decimeters = 14,
}
