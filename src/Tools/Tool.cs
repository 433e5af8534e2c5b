using GURU2.Data;
using GURU2.Rendering;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GURU2.Tools
{
    /// <summary>
    /// Abstract base for editing tools. The static dispatchers below refresh the shared static
    /// input fields before calling into SelectedTool, so a tool reads position, buttons and
    /// modifiers from these fields rather than from event arguments.
    /// </summary>
    public abstract class Tool
    {

        #region FIELDS

        /// <summary> Tool currently selected for use</summary>
        static public Tool SelectedTool = null;

        /// <summary> World RenderSurface the Pointer is currently within </summary>
        static public RenderSurface RenderSurface = null;

        /// <summary> Last World RenderSurface the Pointer was within </summary>
        static public RenderSurface LastRenderSurface = null;

        /// <summary> Pointer (Mouse) position, relative to client area of the World RenderSurface</summary>
        static public Point MousePosition = new Point();

        /// <summary> Last Pointer (Mouse) position, relative to client area of the World RenderSurface</summary>
        static public Point LastMousePosition = new Point();

        /// <summary> Mouse Wheel Change </summary>
        static public double WheelChange = double.NegativeInfinity;

        /// <summary> Current Keyboard Action </summary>
        static public Key KeyAction = new Key();

        /// <summary> Application-related flags: Control key currently pressed </summary>
        static public bool ControlKey = false;

        /// <summary> Application-related flags: Shift key currently pressed </summary>
        static public bool ShiftKey = false;

        /// <summary> Application-related flags: Alt key currently pressed (Logic) </summary>
        static public bool AltKey = false;

        /// <summary> Currently pressed button on the mouse pointer, as currently being called by a corresponding Mouse/Keyboard Event </summary>
        static public MouseButton PressedButton = MouseButton.Left;

        /// <summary> Currently releashed button on the mouse pointer, as currently being called by a corresponding Mouse/Keyboard Event </summary>
        static public MouseButton ReleasedButton = MouseButton.Left;

        /// <summary> Application-related flags: Left key currently pressed, according to IO devices, NOT MouseFilter </summary>
        static public MouseButtonState LeftButtonState = Mouse.LeftButton;

        /// <summary> Application-related flags: Right key currently pressed, according to IO devices, NOT MouseFilter </summary>
        static public MouseButtonState RightButtonState = Mouse.RightButton;

        /// <summary> Application-related flags: Left key currently pressed, according to IO devices, NOT MouseFilter </summary>
        static public bool LeftButtonDown = false;

        /// <summary> Application-related flags: Right key currently pressed, according to IO devices, NOT MouseFilter </summary>
        static public bool RightButtonDown = false;

        /// <summary> Cursor being displayed, also determines when tooltip shows up </summary>
        static public System.Windows.Input.Cursor ToolCursor = Cursors.Arrow;

        /// <summary> Text + List of all tabs per tool </summary>
        public string Tab = "";
        /// <summary>
        /// SelectedTab starts at 0 and is replaced, together with Tab, by OnChangeTab.
        /// </summary>
        public List<TabItem> TabPages = new List<TabItem>();
        public int SelectedTab = 0;

        #endregion

        #region Methods

        /// <summary> 
        /// This method is called when the Tool is selected in the GUI 
        /// </summary> 
        public abstract void OnSelect();



        /// <summary> 
        /// This method is called when the Dataset has been modified
        /// </summary> 
        public abstract void OnChangeDataset(DataBinding db, Dataset ds);



        /// <summary> 
        /// This method is called when a mouse button is pressed.
        /// </summary> 
        /// <returns> bool value of whether the event was handled by the tool or not </returns>
        public abstract bool MouseDown();



        /// <summary> 
        /// This method is called when a mouse button is released.
        /// </summary> 
        /// <returns> bool value of whether the event was handled by the tool or not </returns>
        public abstract bool MouseUp();



        /// <summary> 
        /// This method is called when the mouse moves.
        /// </summary> 
        /// <returns> bool value of whether the event was handled by the tool or not </returns>
        public abstract bool MouseMove(RenderSurface RenderSurface);



        /// <summary> 
        /// This method is called when the mouse wheel is moved.
        /// </summary> 
        /// <returns> bool value of whether the event was handled by the tool or not </returns>
        public abstract bool MouseWheel();



        /// <summary> 
        /// This method is called when the mouse enters the world render surface.
        /// </summary> 
        /// <returns> bool value of whether the event was handled by the tool or not </returns>
        public abstract bool MouseEnter(RenderSurface RenderSurface);


        /// <summary> 
        /// This method is called when the mouse leaves the world render surface.
        /// </summary> 
        /// <returns> bool value of whether the event was handled by the tool or not </returns>
        public abstract bool MouseLeave(RenderSurface RenderSurface);



        /// <summary> 
        /// This method is called when a key is pressed
        /// </summary> 
        /// <returns> bool value of whether the event was handled by the tool or not </returns>
        public abstract bool KeyDown();



        /// <summary> 
        /// This method is called when a key is released
        /// </summary> 
        /// <returns> bool value of whether the event was handled by the tool or not </returns>
        public abstract bool KeyUp();


        /// <summary>
        /// This method lets a tool know it's time to draw anything overlayed onto the current rendersurface view
        /// </summary>
        /// <param name="RenderSurface"></param>
        public abstract void DrawOverlay(RenderSurface RenderSurface);



        /// <summary> 
        /// This method determines whether the user can drag objects in the world view or not.
        /// </summary> 
        /// <returns> bool value of whether objects can be dragged or not </returns>
        public abstract bool SuppressDrag();



        /// <summary> 
        /// This method determines whether the user can move their mouse wheel to change the camera zoom or not.
        /// </summary> 
        /// <returns> bool value of whether to allow zooming or not </returns>
        public abstract bool SuppressMouseWheel();



        /// <summary> 
        /// This method calls the underlying user-defined method when the user changes tabs
        /// </summary> 
        /// <param name="NewTab"> Index of the current tab </param>
        /// <param name="Tab"> Name of the current tab </param>
        public virtual void OnChangeTab(int NewTab, string Tab)
        {
            // Overrides should call this base method so SelectedTab and Tab stay in step with the
            // GUI. Every view is redrawn afterwards, since what a tool draws may depend on its
            // tab.
            this.SelectedTab = NewTab;
            this.Tab = Tab;
            Renderer.RerenderAll();
        }


        /// <summary>
        /// This is a static method that determines whether to allow user drags across the world view or not
        /// </summary>
        /// <returns></returns>
        public static bool AllowDrag()
        {
            // With no tool selected, dragging is allowed by default.
            if (SelectedTool == null)
            {
                return true;
            }

            return !SelectedTool.SuppressDrag();
        }



        /// <summary> 
        /// This is a static method that determines whether to allow the user to zoom the camera or not
        /// </summary>
        /// <returns></returns>
        public static bool AllowMouseWheel()
        {
            // With no tool selected, wheel zooming is allowed by default.
            if (SelectedTool == null)
            {
                return true;
            }

            return !SelectedTool.SuppressMouseWheel();
        }



        /// <summary>
        /// This is a static method that is invoked as mouse down event. It determines what buttons have been pressed and calls
        /// </summary>
        /// <param name="e"></param>
        /// <param name="Panel"> The current world render surface </param>
        /// <returns></returns>
        public static bool MouseDown(MouseEventArgs e, RenderSurface Panel)
        {
            // Modifiers are refreshed first so the tool sees Ctrl, Shift, Alt and button state as
            // they are at this event.
            UpdateKeyModifiers();

            RenderSurface = Panel;
            // Coordinates are relative to this panel's control, so positions taken on different
            // surfaces are not directly comparable.
            MousePosition = e.GetPosition(Panel.control);

            // A button counts as newly pressed only if its state changed to Pressed since the
            // stored state. Left is tested first and wins if both changed at once. If neither
            // changed, PressedButton keeps its previous value.
            if(LeftButtonState != e.LeftButton && e.LeftButton == MouseButtonState.Pressed)
            {
                PressedButton = MouseButton.Left;
            }
            
            else if(RightButtonState != e.RightButton && e.RightButton == MouseButtonState.Pressed)
            {
                PressedButton = MouseButton.Right;
            }

            // The stored state comes from the Mouse device, not from the event, so the next
            // comparison starts from the device's current state.
            LeftButtonState = Mouse.LeftButton;
            RightButtonState = Mouse.RightButton;

            // When a tool is selected, its result is returned at once and the LastRenderSurface
            // assignment below is not reached.
            if (SelectedTool != null)
            {
                return SelectedTool.MouseDown();
            }

            LastRenderSurface = RenderSurface;

            return false;
        }



        /// <summary>
        /// This is a static method that is invoked as mouse up event. It determines what buttons have been pressed and calls
        /// </summary>
        /// <param name="e"></param>
        /// <param name="Panel"> The current world render surface </param>
        /// <returns></returns>
        public static bool MouseUp(MouseEventArgs e, RenderSurface Panel)
        {
            UpdateKeyModifiers();

            RenderSurface = Panel;
            MousePosition = e.GetPosition(Panel.control);

            // This mirrors MouseDown: only a transition to Released counts, and Left is tested
            // first.
            if (LeftButtonState != e.LeftButton && e.LeftButton == MouseButtonState.Released)
            {
                ReleasedButton = MouseButton.Left;
            }

            else if (RightButtonState != e.RightButton && e.RightButton == MouseButtonState.Released)
            {
                ReleasedButton = MouseButton.Right;
            }

            LeftButtonState = Mouse.LeftButton;
            RightButtonState = Mouse.RightButton;

            if (SelectedTool != null)
            {
                return SelectedTool.MouseUp();
            }

            LastRenderSurface = RenderSurface;

            return false;
        }



        /// <summary>
        /// This is a static method that is invoked as mouse move event. It determines what buttons have been pressed and calls
        /// </summary>
        /// <param name="e"></param>
        /// <param name="Panel"> The current world render surface </param>
        /// <returns></returns>
        public static bool MouseMove(MouseEventArgs e, RenderSurface Panel)
        {
            // Stays false when no tool is selected. Unlike the other dispatchers, this one updates
            // LastRenderSurface whether or not a tool handles the move.
            bool Traverse = false;

            UpdateKeyModifiers();

            RenderSurface = Panel;
            MousePosition = e.GetPosition(Panel.control);

            if (SelectedTool != null)
            {
                Traverse = SelectedTool.MouseMove(Panel);
            }

            LastRenderSurface = RenderSurface;

            return Traverse;
        }



        /// <summary> 
        /// This is a static method that is invoked as a mouse wheel event. 
        /// </summary>
        /// <param name="e"></param>
        /// <param name="Panel"> The current world render surface </param>
        /// <returns></returns>
        public static bool MouseWheel(MouseWheelEventArgs e, RenderSurface Panel)
        {
            UpdateKeyModifiers();

            RenderSurface = Panel;
            MousePosition = e.GetPosition(Panel.control);
            // WPF reports 120 per wheel notch, so one notch away from the user gives 120 / -600 =
            // -0.2 and one notch toward the user gives +0.2. The value stays negative infinity
            // until the first wheel event.
            WheelChange = e.Delta/-600.0;

            if (SelectedTool != null)
            {
                return SelectedTool.MouseWheel();
            }

            LastRenderSurface = RenderSurface;

            return false;
        }



        /// <summary> 
        /// This is a static method that is invoked when the mouse enters the world surface
        /// </summary>
        /// <returns></returns>
        public static bool MouseEnter(EventArgs e, RenderSurface Panel)
        {
            UpdateKeyModifiers();
            // This is set before the tool is called so the tool sees the surface just entered.
            RenderSurface = Panel;

            if (SelectedTool != null)
            {
                return SelectedTool.MouseEnter(Panel);
            }

            LastRenderSurface = RenderSurface;

            return false;
        }



        /// <summary> 
        /// This is a static method that is invoked when the mouse leaves the world surface
        /// </summary>
        /// <returns></returns>
        public static bool MouseLeave(EventArgs e, RenderSurface Panel)
        {
            UpdateKeyModifiers();
            // This is cleared before the tool runs, so a tool handling the leave must use the
            // Panel argument rather than RenderSurface.
            RenderSurface = null;

            if (SelectedTool != null)
            {
                return SelectedTool.MouseLeave(Panel);
            }

            // With no tool selected this stores null, because RenderSurface was cleared above.
            LastRenderSurface = RenderSurface;

            return false;
        }



        /// <summary> 
        /// This is a static method that is invoked when a key is pressed. 
        /// It handles current modifiers (CTRL, SHIFT, ALT) and determines which button has been pressed
        /// </summary> 
        /// <param name="e"></param>
        /// <returns></returns>
        public static bool KeyDown(KeyEventArgs e)
        {
            UpdateKeyModifiers();
            // KeyAction holds the key of the latest down or up event. Tools tell the two apart by
            // which method is called.
            KeyAction = e.Key;
            // The tool is called only when one is selected. Otherwise this returns false.
            return SelectedTool != null && SelectedTool.KeyDown();
        }



        /// <summary>
        /// This is a static method that is invoked when a key is released
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static bool KeyUp(KeyEventArgs e)
        {
            UpdateKeyModifiers();
            KeyAction = e.Key;
            return SelectedTool != null && SelectedTool.KeyUp();
        }



        /// <summary>
        /// This is a static method that monitors the status of CTRL,SHIFT and ALT (UI only) keys.
        /// </summary>
        public static void UpdateKeyModifiers()
        {
            // The left and right variants both count. State is read from the Keyboard device at
            // call time, not from the event.
            ControlKey = Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl);
            ShiftKey = Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);
            AltKey = Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt);
            // These reflect the device on every dispatch, while LeftButtonState and
            // RightButtonState change only in MouseDown and MouseUp.
            LeftButtonDown = Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
            RightButtonDown = Mouse.RightButton == System.Windows.Input.MouseButtonState.Pressed;
        }

        #endregion

    }

}
