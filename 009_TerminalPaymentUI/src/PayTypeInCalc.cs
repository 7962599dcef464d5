/*
 * Three payment type values, Note, Pos and Emoney, with no behavior.
 */
using Terminal.Engine;
using Terminal.Service.Settings;
using Terminal.Entities;
namespace Terminal.Payment.UI
{
    public enum PayTypeInCalc
    {
        Note,
        Pos,
        Emoney
    }
}
