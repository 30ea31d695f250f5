/*
 * Saves a WPF window's position, size and state in application settings and restores them on the
 * next start. Setting Window moves the Closing, Initialized and Loaded handlers from the old
 * window to the new one and skips null and design-mode windows. Initialized applies the saved size
 * and any non-maximized state, and places the window only if all four corners land on screens.
 * Loaded then applies a saved maximized state, and Closing writes RestoreBounds and the state
 * back.
 */
using System;
using System.Windows;
using System.ComponentModel;

namespace SolbeTec.Client.Helper
{
    class WindowStateManager
    {
        #region Properties

        private Window _window;

        public Window Window
        {
            get
            {
                return _window;
            }
            // Unhooking the old window first stops it from calling these handlers, which always
            // act on the current Window.
            set
            {
                RemoveEvents(_window);
                _window = value;
                AddEvents(_window);
            }
        }

        #endregion

        #region Constructors

        public WindowStateManager() : this(null) { }

        /// <summary>
        /// Assigning through the property hooks the events, and the window must be handed over
        /// before it raises Initialized or the saved size and place are not applied.
        /// </summary>
        public WindowStateManager(Window window)
        {
            Window = window;
        }

        #endregion

        #region Events

        private void AddEvents(Window window)
        {
            if (window == null || DesignerProperties.GetIsInDesignMode(window)) return;

            window.Closing += Window_Closing;
            window.Initialized += Window_Initialized;
            window.Loaded += Window_Loaded;
        }

        private void RemoveEvents(Window window)
        {
            if (window == null || DesignerProperties.GetIsInDesignMode(window)) return;
            window.Closing -= Window_Closing;
            window.Initialized -= Window_Initialized;
            window.Loaded -= Window_Loaded;
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Load Window state after it was loaded to get proper window state behavior
            var windowState = Properties.Settings.Default.WindowState;

            // Only the maximized state is applied here, because Window_Initialized has already set
            // the others and Window_Closing never stores minimized.
            if (windowState == (int)WindowState.Maximized)
            {
                Window.WindowState = (WindowState)windowState;
            }
        }

        void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                //Load last window settings
                var locationX = Properties.Settings.Default.WindowLocationX;
                var locationY = Properties.Settings.Default.WindowLocationY;
                var sizeX = Properties.Settings.Default.WindowSizeX;
                var sizeY = Properties.Settings.Default.WindowSizeY;
                var windowState = Properties.Settings.Default.WindowState;
                var screens = System.Windows.Forms.Screen.AllScreens;

                //Set dimensions
                sizeX = (int)Math.Round((sizeX < Window.MinWidth) ? Window.MinWidth : sizeX);
                sizeY = (int)Math.Round((sizeY < Window.MinHeight) ? Window.MinHeight : sizeY);
                // Sizes below the window minimum are raised to it, so a stored width of 200 with
                // MinWidth 400 becomes 400.
                Window.Width = sizeX;
                Window.Height = sizeY;

                //Set windowstate
                if (windowState != (int)WindowState.Maximized)//Avoid for boot strange position after second time maximizing
                {
                    //Avoid minimized at startup
                    Window.WindowState = windowState == (int)WindowState.Minimized ? WindowState.Normal : (WindowState)windowState;
                }

                //Validate if window fits in the current screen resolution
                var upperLeftIsInThisScreen = false;
                var upperRightIsInThisScreen = false;
                var lowerLeftIsInThisScreen = false;
                var lowerRightIsInThisScreen = false;
                // All four corners must lie on some screen, though not necessarily the same one. The
                // far corners are the window's last pixels, so a window flush with a screen's right
                // or bottom edge fits.
                for (int idx = 0; idx < screens.Length; idx++)
                {
                    upperLeftIsInThisScreen |= screens[idx].Bounds.Contains(locationX, locationY);
                    upperRightIsInThisScreen |= screens[idx].Bounds.Contains(locationX + sizeX - 1, locationY);
                    lowerLeftIsInThisScreen |= screens[idx].Bounds.Contains(locationX, locationY + sizeY - 1);
                    lowerRightIsInThisScreen |= screens[idx].Bounds.Contains(locationX + sizeX - 1, locationY + sizeY - 1);
                }
                // For a window at (100, 50) sized 800 by 600, the tested corners are (100, 50),
                // (899, 50), (100, 649) and (899, 649), and each must lie on some screen.
                if (upperLeftIsInThisScreen & upperRightIsInThisScreen & lowerLeftIsInThisScreen & lowerRightIsInThisScreen)
                {
                    //If yes
                    Window.WindowStartupLocation = WindowStartupLocation.Manual;
                    Window.Left = locationX;
                    Window.Top = locationY;
                }
                else
                {
                    //Else default minimized
                    Window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    // The window is centred and shrunk to its minimum size, while the window state
                    // set above is kept.
                    Window.Height = Window.MinHeight;
                    Window.Width = Window.MinWidth;
                }
            }
            catch
            {
                //Default incase of exception at the saved settings..
                Window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // Unlike the off-screen branch, this path also forces the state back to Normal.
                Window.Height = Window.MinHeight;
                Window.Width = Window.MinWidth;
                Window.WindowState = WindowState.Normal;
            }
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            //Load to settings file
            Properties.Settings.Default.WindowLocationX = (int)Math.Round(Window.RestoreBounds.Left);
            // RestoreBounds keeps a maximized window's normal size and place, which
            // Window_Initialized restores before Window_Loaded maximizes it again.
            Properties.Settings.Default.WindowLocationY = (int)Math.Round(Window.RestoreBounds.Top);
            Properties.Settings.Default.WindowSizeY = (int)Math.Round(Window.RestoreBounds.Height);
            Properties.Settings.Default.WindowSizeX = (int)Math.Round(Window.RestoreBounds.Width);
            Properties.Settings.Default.WindowState = (int)(Window.WindowState == WindowState.Minimized ? WindowState.Normal : Window.WindowState); //avoid minimized at startup

            //Save the settings
            Properties.Settings.Default.Save();
        }

        #endregion
    }
}
