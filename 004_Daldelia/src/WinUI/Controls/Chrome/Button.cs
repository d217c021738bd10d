/*
 * Draws a button from images: the control paints itself and shows one of three bitmaps, for the
 * normal, hover and pressed states, repainting only when the state changes. Mouse events move the
 * state. A left press sets Clicked, and a mouse-up while Clicked raises the click, which returns
 * the control to Normal. While the mouse hovers, a background thread checks the screen cursor
 * every 100 ms and resets the state to Normal once the cursor leaves the parent form's bounds. The
 * current state is shared between the UI thread and that polling thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WinUI.Controls.Chrome
{
    public class Button : UserControl
    {
        #region ImportDlls

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(ref Point lpPoint);
        #endregion
        
        #region Variables
        private enum State { Normal, MouseOver, Clicked };

        /// <summary>
        /// Written from the UI thread and read by the polling thread's loop condition, so the
        /// poller stops as soon as the state is no longer MouseOver.
        /// </summary>
        private State m_CurrentState;

        private Thread m_CheckMouseIsOnFormThread;

        private IContainer components;
        
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public Button()
        {
            InitializeComponent();
            CurrentState = State.Normal;
            // With user painting and double buffering, OnPaint alone draws the whole face of the
            // control.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
        }
        #endregion

        #region Properties

        public Bitmap StateNormal { get; set; }

        public Bitmap StateMouseOver { get; set; }

        public Bitmap StateClicked { get; set; }

        private State CurrentState
        {
            get
            {
                return m_CurrentState;
            }
            set
            {
                // Invalidating only on a real change means repeated mouse moves within the same
                // state cause no extra repaints.
                if (m_CurrentState != value)
                {
                    m_CurrentState = value;
                    Invalidate();
                }
            }
        }
        
        #endregion

        #region Overrides
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Each bitmap is drawn at its own size from the top-left corner, and when the current
            // state's bitmap is null nothing is drawn over the background.
            if(CurrentState == State.Normal && StateNormal !=null)
                e.Graphics.DrawImageUnscaled(StateNormal, 0, 0);
            else if(CurrentState == State.MouseOver && StateMouseOver !=null)
                e.Graphics.DrawImageUnscaled(StateMouseOver, 0, 0);
            else if (CurrentState == State.Clicked && StateClicked!=null)
                e.Graphics.DrawImageUnscaled(StateClicked, 0, 0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                CurrentState = State.Clicked;
                
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // Only a release while the state is Clicked raises the click, and that state is set by
            // a left press or a left-button drag over the control.
            if (CurrentState == State.Clicked)
            {
                OnClick(e);
            }

        }

        protected override void OnClick(EventArgs e)
        {
            MouseEventArgs mouseEventArgs = e as MouseEventArgs;

            // Only a left-button MouseEventArgs gets through, so a click raised with plain
            // EventArgs is ignored and leaves the state unchanged.
            if (mouseEventArgs != null && mouseEventArgs.Button == MouseButtons.Left)
            {
                base.OnClick(e);
                SetNormal();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (ClientRectangle.Contains(e.Location))
            {

                // Dragging over the control with the left button held keeps the pressed look and
                // returns before any poller is started.
                if (e.Button == MouseButtons.Left)
                {
                    CurrentState = State.Clicked;
                    return;
                }
                lock (this)
                {
                    
                    CurrentState = State.MouseOver;

                    // At most one poller runs at a time, because a new one starts only when none
                    // exists or the last one has finished.
                    if (m_CheckMouseIsOnFormThread == null || !m_CheckMouseIsOnFormThread.IsAlive)
                    {
                        m_CheckMouseIsOnFormThread = new Thread(CheckMouseIsOnForm);
                        m_CheckMouseIsOnFormThread.Start();
                    }
                }
            }
            else
            {
                CurrentState = State.Normal;
            }
        }


        #endregion

        #region Private Methods
        private void CheckMouseIsOnForm()
        {
            // Without a parent form there is nothing to test against, so the thread exits at once
            // and the hover ends only through mouse moves.
            if (this.ParentForm == null || this.ParentForm.IsDisposed) return; 
            try
            {
                Point cursor = Point.Empty;
                while (CurrentState == State.MouseOver)
                {
                    Thread.Sleep(100);
                    // If the cursor position can't be read, the loop stops and the state is left
                    // as it is.
                    if (!GetCursorPos(ref cursor))
                        break;
                    if(!this.ParentForm.Bounds.Contains(cursor))
                    {
                        if (this.InvokeRequired)
                        {
                            // From the worker thread the reset is posted to the UI thread, so the
                            // state change and the repaint happen there.
                            this.BeginInvoke(new MethodInvoker(SetNormal));
                            break;
                        }
                        SetNormal();
                        break;
                    }

                }
            }
            catch { }
        }

        /// <summary>
        /// Set the current state to Normal
        /// </summary>
        public void SetNormal()
        {
            // Going through the property repaints only if the state was not already Normal.
            CurrentState = State.Normal;
        } 
        #endregion

        #region Disposing

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        } 
        #endregion

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Name = "Button";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
