/*
 * Records a button click by passing it to the ClickScreen storage.
 */
using Terminal.Entities;
using Terminal.Providers.Storage;

namespace Terminal.Logic.LifeCycle
{
    public class InputOutputInfo
    {
        public void SaveClickButton(ClickButton clickButton)
        {
            TotalStorage.Instance.ClickScreen.ClickOnButton(clickButton);
        }
    }
}
