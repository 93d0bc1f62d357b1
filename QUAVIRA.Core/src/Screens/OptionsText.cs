/*
 * Numbers five options text kinds from 1; no member is 0.
 */
namespace QUAVIRA.Core.Screens;

public enum OptionsText
{
    DropBox = 1,
    SliderBox = 2,
    Label = 3,
    KeyDialog = 4,
    InfoLine = 5,
}
