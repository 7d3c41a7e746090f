/*
 * Shows real WinForms windows with unique titles and checks that WindowHandler.KillWindow and
 * ProgramWindows reach them through the user32 calls. Show pumps messages for up to 5 s until
 * FindWindow sees the title, so each test starts with a window that can be found.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using BravaLor.Sleuth;
using Xunit;

/// <summary>
/// Windows found and closed through user32 (the Xlib stand-in here); these need a display.
/// </summary>
public class WindowTests
{
    static Form Show(string title)
    {
        Form form = new Form();
        form.Text = title;
        form.Show();
        for (int i = 0; i < 50 && 0 == WindowHandler.FindWindow(null, title); i++)
        {
            Application.DoEvents();
            Thread.Sleep(100);
        }
        return form;
    }

    [Fact]
    public void KillWindowClosesTheWindowWithThatTitle()
    {
        // The Guid keeps any other window from sharing the title.
        string title = "Sleuth test " + Guid.NewGuid();
        bool closed = false;
        Form form = Show(title);
        form.FormClosed += delegate { closed = true; };

        new WindowHandler().KillWindow(null, title);
        // DoEvents lets the close request reach the form and raise FormClosed.
        for (int i = 0; i < 50 && !closed; i++)
        {
            Application.DoEvents();
            Thread.Sleep(100);
        }
        Assert.True(closed);
    }

    [Fact]
    public void ProgramWindowsListsAShownWindow()
    {
        string title = "Sleuth test " + Guid.NewGuid();
        using (Form form = Show(title))
        {
            IntPtr handle = (IntPtr)WindowHandler.FindWindow(null, title);
            bool listed = false;
            ProgramWindows windows = new ProgramWindows();
            while (windows.MoveNext())
            {
                Window window = (Window)windows.Current;
                listed |= (window.Title == title && window.wndHandle == handle);
            }
            // Checking that the handle is nonzero keeps a failed FindWindow from passing as a
            // match on a zero handle.
            Assert.NotEqual(IntPtr.Zero, handle);
            Assert.True(listed);
        }
    }
}
