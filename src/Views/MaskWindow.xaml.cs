/*
 * Shows a window whose image button doPrint changes its picture on mouse enter, leave and press by
 * binding localized image resources. When doPrintClick runs, it notifies subscribers through
 * didPrint and then closes the window. The constructor attaches the three mouse handlers, and
 * doCloseWindow closes the window and detaches them again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using WPFLocalizeExtension.Extensions;

namespace BatteryTester_BT1100.Views
{
    /// <summary>
    /// MaskWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MaskWindow : System.Windows.Window
    {
        public delegate void didPrintEvent();
        /// <summary>
        /// Raised with no arguments from doPrintClick. It is null when nobody has subscribed, which
        /// is why the caller checks it first.
        /// </summary>
        public event didPrintEvent didPrint;


        public MaskWindow()
        {
            InitializeComponent();
            this.doPrint.MouseEnter += new System.Windows.Input.MouseEventHandler(this.btnMouseEnter);
            this.doPrint.MouseLeave += new System.Windows.Input.MouseEventHandler(this.btnMouseLeave);
            this.doPrint.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.btnMouseDown);
        }

        private void doPrintClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (didPrint != null)
            {
                // Subscribers run before Close, so the window is still open while they handle the
                // print request.
                didPrint();
            }
            // The window closes whether or not anyone subscribed to didPrint.
            this.Close();
        }

        private void doCloseWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Close();
            // A fresh delegate still removes the constructor's subscription, because delegate
            // equality compares the target and the method.
            this.doPrint.MouseEnter -= new System.Windows.Input.MouseEventHandler(this.btnMouseEnter);
            this.doPrint.MouseLeave -= new System.Windows.Input.MouseEventHandler(this.btnMouseLeave);
            this.doPrint.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.btnMouseDown);
        }

        private void btnMouseEnter(object sender, System.EventArgs e)
        {

            try
            {
                if (sender == doPrint)
                {
                    // Each mouse state rebinds Image.SourceProperty through LocImageExtension, so
                    // the picture follows the current localization culture. Any failure is only
                    // logged, and the old picture stays.
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_OK_hover").SetBinding(doPrint, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }
        private void btnMouseLeave(object sender, System.EventArgs e)
        {

            try
            {
                if (sender == doPrint)
                {
                    // Leaving the button restores the normal image.
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_OK").SetBinding(doPrint, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }
        }
        private void btnMouseDown(object sender, System.Windows.Input.MouseEventArgs e)
        {

            try
            {
                if (sender == doPrint)
                {
                    // Pressing shows its own image, which stays until the next enter or leave
                    // event replaces it.
                    new LocImageExtension("ResourceAssembly:ResTexts:btn_OK_msover").SetBinding(doPrint, Image.SourceProperty);
                }
            }
            catch (Exception ex)
            {
                Logger.e("error : reason = {0}", ex.Message);
            }

        }
    }
}
