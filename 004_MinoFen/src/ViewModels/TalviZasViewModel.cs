/*
 * Backs a panel of panic buttons. On construction it wires four UI commands, pulls a button
 * collection from the application's GlobalButtonsHelper, and sets the shared App's TalviZasVisible
 * flag according to whether any buttons came back. The PanicButtonsCol setter keeps each button's
 * ExecuteButtonEvent subscribed to this model only while that button belongs to the current
 * collection, unhooking the old collection before hooking the new one. Hot-key alerts reach a
 * button by matching the numeric id against its ButtonId. The mouse and load/unload commands only
 * write focus and visibility flags onto the App instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using MinoFen.Commands;
using FirstFloor.ModernUI.Presentation;

namespace MinoFen.ViewModels
{
    public class TalviZasViewModel : NotifyPropertyChanged
    {
        private readonly App theApp;

        public Func<ObservableCollection<PanicButtonViewModel>> GetPanicButtonsDelegate;

        ObservableCollection<PanicButtonViewModel> panicButtonsCol;

        private bool isAddButtonActionEnabled;

        public TalviZasViewModel()
        {
            MouseEnterPanicButtonsCommand = new TalviZasCommand(this, Enums.Commands.PanicButtons.MouseEnter);
            MouseLeavePanicButtonsCommand = new TalviZasCommand(this, Enums.Commands.PanicButtons.MouseLeave);
            UCUnloadedCommand = new TalviZasCommand(this, Enums.Commands.PanicButtons.Unloaded);
            UCLoadedCommand = new TalviZasCommand(this, Enums.Commands.PanicButtons.Loaded);

            // The cast requires Application.Current to be the App type; any other application
            // object throws InvalidCastException here.
            theApp = (App)App.Current;

            // Without GlobalButtonsHelper the delegate stays null and GetPanicButtonsAction below
            // loads no collection.
            if (theApp.GlobalButtonsHelper != null)
            {
                GetPanicButtonsDelegate = theApp.GlobalButtonsHelper.GetPanicButtons;
            }
            // This must run after the delegate is assigned, because it invokes the delegate to
            // fill the collection.
            GetPanicButtonsAction();
            // A null collection or one with zero buttons leaves the panel marked invisible; three
            // buttons would mark it visible.
            if (panicButtonsCol != null && panicButtonsCol.Count > 0)
            {
                theApp.TalviZasVisible = true;
            }
            else
            {
                theApp.TalviZasVisible = false;
            }
        }

        /// <summary>
        /// Only the first button whose ButtonId parses to butId is actioned, and the loop stops
        /// there. Buttons with a null or empty id are skipped, a non-numeric id makes int.Parse
        /// throw, and a null collection makes the foreach throw.
        /// </summary>
        public void HandleHotKeyAlert(int butId)
        {
            foreach (var button in panicButtonsCol)
            {
                if (!String.IsNullOrEmpty(button.ButtonId) && int.Parse(button.ButtonId) == butId)
                {
                    button.DoButtonAction(butId);
                    return;
                }
            }
        }
        public ICommand MouseEnterPanicButtonsCommand
        {
            get; 
            private set;
        }

        public ICommand MouseLeavePanicButtonsCommand
        {
            get; 
            private set;
        }
        public ICommand UCUnloadedCommand
        {
            get;
            private set;
        }
        public ICommand UCLoadedCommand
        {
            get;
            private set;
        }

        public void MouseEnter()
        {
            theApp.TalviZasHaveFocus = true;

        }

        public void MouseLeave()
        {
            theApp.TalviZasHaveFocus = false;

        }
        public void ProcessUCUnload()
        {
            theApp.TalviZasVisible = false;
        }
        public void ProcessUCLoad()
        {
            theApp.TalviZasVisible = true;
        }

        public ObservableCollection<PanicButtonViewModel> PanicButtonsCol
        {
            get
            {
                return panicButtonsCol;
            }
            set
            {
                // Assigning the same instance again returns early, so handlers are not attached
                // twice and no change notification is raised.
                if (panicButtonsCol == value)
                {
                    return;
                }
                // Old buttons are unhooked first so they stop calling DispatchButtonAction once
                // they leave the collection.
                if (panicButtonsCol != null)
                {
                    foreach (var panicButtonViewModel in panicButtonsCol)
                    {
                        DisconnectButtonViewModel(panicButtonViewModel);
                    }
                }
                panicButtonsCol = value;
                if (panicButtonsCol != null)
                {
                    foreach (var panicButtonViewModel in panicButtonsCol)
                    {
                        ConnectButtonViewModel(panicButtonViewModel);
                    }
                }
                OnPropertyChanged("PanicButtonsCol");
            }
        }
        
        void DispatchButtonAction(PanicButtonViewModel panicButtonViewModel)
        {
            // The button is unsubscribed before anything else, so it dispatches through this
            // handler at most once until it is connected again.
            DisconnectButtonViewModel(panicButtonViewModel);

            if (String.IsNullOrEmpty(panicButtonViewModel.ButtonId) == true)
                return;

            int butId = int.Parse(panicButtonViewModel.ButtonId);
        }

        private void ConnectButtonViewModel(PanicButtonViewModel panicButtonViewModel)
        {
            panicButtonViewModel.ExecuteButtonEvent += this.DispatchButtonAction;
        }

        private void DisconnectButtonViewModel(PanicButtonViewModel panicButtonViewModel)
        {
            panicButtonViewModel.ExecuteButtonEvent -= this.DispatchButtonAction;
        }

        public void GetPanicButtonsAction()
        {

            // When the delegate is null the collection becomes null, and the setter then unhooks
            // any previous buttons.
            PanicButtonsCol = GetPanicButtonsDelegate?.Invoke();
            // The add action is enabled even when no collection was loaded.
            IsAddButtonActionEnabled = true;
        }

        public bool IsAddButtonActionEnabled
        {
            get
            {
                return isAddButtonActionEnabled;
            }
            set
            {
                isAddButtonActionEnabled = value;
                OnPropertyChanged("IsAddButtonActionEnabled");
            }
        }
        public void AddPanicButtonAction()
        {

            PanicButtonViewModel panicButton = new PanicButtonViewModel()
            {
                ButtonContent = null,
                ButtonId = null
            };
            // The button is connected here because Add on the collection bypasses the
            // PanicButtonsCol setter, which is what normally hooks buttons.
            ConnectButtonViewModel(panicButton);
            // This throws when PanicButtonsCol is null, for example when no GlobalButtonsHelper
            // was available.
            PanicButtonsCol.Add(panicButton);
        }
    }
}
