/*
 * Names four payment classes; Cash is the zero value, so a field that was never set reads as Cash.
 */
namespace QuariRel.Core.Jobs
{
    public enum PaymentKind { Cash, Card, Meal, Other }
}
