/*
 * A choice among four ways of scaling the interface, as values.
 */
namespace QUAVIRA.Host.Common.Ui;

internal enum UiScaling
{
    Integer,
    Smooth,
    Sharp,
    Fsr,
}
