/*
 * Declares loading and saving a shop list by name; Load returns a bool.
 */
using QUAVIRA.Core.Items;


namespace QUAVIRA.Core.Screens;

public interface IShopFiles
{
    bool Load(string name, ShopList list);

    void Save(string name, ShopList list);
}
