/*
 * Loads the user's panic buttons through the dispatcher proxy, shows each one as a
 * PanicButtonViewModel in one shared observable collection, and registers a global hotkey for each
 * button on the application's HotKey controller. Each call to RefreshButtons rebuilds both the
 * collection and the controller, so GetPanicButtons is empty until the first refresh. Hotkey
 * presses come back through HotkeyPressed, which runs the button's action unless another press was
 * accepted within the last five seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using EpbSharedLib;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.SharedClasses;
using MinoFen.ViewModels;
using SmartHotKey;

namespace MinoFen.Classes
{
    public sealed class ButtonsHelper
    {
        private readonly DispatcherProxy objProxy = new DispatcherProxy();
        private readonly ObservableCollection<PanicButtonViewModel> panicButtons = new ObservableCollection<PanicButtonViewModel>();
        /// <summary>
        /// Stays true until the first refresh, so RemoveAllKeys is only called on an existing
        /// controller after this helper has created one.
        /// </summary>
        private bool IsFirstTimeCalled = true;
        private App theApp;

        /// <summary>
        /// Starts at construction time, so hotkey presses within five seconds of creating the
        /// helper are ignored as well.
        /// </summary>
        public DateTime MsgDateTime { get; set; } = System.DateTime.Now;

        public ButtonsHelper()
        {
        }
        /// <summary>
        /// Clears any existing buttons and HotKeys and re-retrieves user data and buttons from the Dispatcher service
        /// </summary>
        public void RefreshButtons()
        {
            theApp = (App)Application.Current;
            UserData ButtonsResult = null;
            try
            {
                ButtonsResult = objProxy.GetUserData();
            }
            catch (Exception ex)
            {
                ELogger.Log("ButtonsHelper::GetUserData: " + ex.Message);
                return;
            }

            if (ButtonsResult == null)
            {
                ELogger.Log("Unable to load buttons. Dispatcher may be unavailable.");
                return;
            }
            ELogger.Log(String.Format("{0} Buttons.", ButtonsResult.buttons.Length));
            // An empty button list causes exactly one more fetch, GetUserData(true). If that list
            // is also empty, the refresh continues and ends with no buttons and no hotkeys.
            if (ButtonsResult.buttons.Length == 0) // Try again
            {
                try
                {
                    ButtonsResult = objProxy.GetUserData(true);
                }
                catch (Exception ex)
                {
                    ELogger.Log("ButtonsHelper::GetUserData: " + ex.Message);
                    return;
                }

                if (ButtonsResult == null)
                {
                    ELogger.Log("2nd try Unable to load buttons. Dispatcher may be unavailable.");
                    return;
                }
                for (int index = 0; index < ButtonsResult.buttons.Length; index++)
                {
                    ELogger.Log($"Button loaded: {ButtonsResult.buttons[index].ButtonId}");
                }
                ELogger.Log($"{ButtonsResult.buttons.Length} Buttons 2nd try.");
            }

            if (panicButtons != null)
            {
            // Removing an item while enumerating an ObservableCollection would throw on the next
            // step, so each pass removes one item and restarts the loop. The loop ends once the
            // collection is empty.
            Retry: foreach (var pb in panicButtons)
                {
                    System.Console.WriteLine("Removing button " + pb.ButtonContent);
                    panicButtons.Remove(pb);
                    goto Retry; // we don't want to waste space with another variable so this is the cleanest way..
                }

            }

            if (!IsFirstTimeCalled)
            {
                theApp.HotKeyController.RemoveAllKeys();
            }

            panicButtons.Clear();
            // A new controller is created on every refresh, and the press handler is attached to
            // that new instance.
            theApp.HotKeyController = new HotKey();

            theApp.HotKeyController.HotKeyPressed += new HotKey.HotKeyEventHandler(HotkeyPressed);
            IsFirstTimeCalled = false;
            theApp.HotKeyController.RemoveAllKeys();


            foreach (var button in ButtonsResult.buttons)
            {
                PanicButtonViewModel pbvm = new PanicButtonViewModel()
                {
                    ButtonContent = button.AlertTitle,
                    ButtonId = button.ButtonId
                };
                pbvm.ButtonImage = String.Format("/minoFen;Component/Icons/{1}", button.ButtonId, button.IconIndex);

                panicButtons.Add(pbvm);

                // WireUpHotKeys sleeps one second per button, so refreshing five buttons takes at
                // least five seconds.
                WireUpHotKeys(button);
            }
        }

        /// <summary>
        /// Always returns the same collection instance, so bindings to it see each refresh.
        /// </summary>
        public ObservableCollection<PanicButtonViewModel> GetPanicButtons()
        {
            return panicButtons;
        }
        #region Private Methods
        private void WireUpHotKeys(ButtonData button)
        {
            try
            {
                System.Threading.Thread.Sleep(1000);
                // The key string is the code, then "+", then the modifier. A failure is logged,
                // and the remaining buttons still get registered.
                theApp.HotKeyController.AddHotKey(button.HotKeyCode + "+" + button.HotKeyModifier, button.ButtonId);
                System.Console.WriteLine("Adding HotKey " + button.HotKeyCode + "+" + button.HotKeyModifier);
            }
            catch (Exception e)
            {

                ELogger.Log(e.Message);
            }
        }

        private void HotkeyPressed(object sender, HotKeyEventArgs e)
        {
            // A press 3 seconds after the last accepted one is dropped, while a press after 6
            // seconds runs. Dropped presses do not reset the timer.
            if ((System.DateTime.Now - MsgDateTime).TotalSeconds < 5)
            {
                return;
            }

            MsgDateTime = System.DateTime.Now;
            // The action runs on a new view model, chosen by button id, not on the instance in the
            // collection.
            PanicButtonViewModel pbvm = new PanicButtonViewModel();
            pbvm.DoButtonAction(e.ButtonId);
        }
        #endregion Private Methods

    }

    

}
