/*
 * Four indicator colours; Gray is the zero value and therefore the default of an unset field.
 */
namespace QuariRel.Windows
{
    public enum Light
    {
        Gray,
        Green,
        Yellow,
        Red
    }
}
