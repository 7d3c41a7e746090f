/*
 * Stand-in for the parts of Windows' user32.dll that Program Sleuth imports, over Xlib, for Linux,
 * where Mono's Windows Forms draws its windows on X11. The build compiles it into libuser32.so,
 * which Mono takes for a DllImport of "user32.dll". A window handle is the X window's id; the
 * top-level windows are the root window's children, a window's text is its _NET_WM_NAME or
 * WM_NAME, its class is WM_CLASS, and its module is the executable of the process that
 * _NET_WM_PID names. SendMessage understands only WM_SYSCOMMAND with SC_CLOSE, which it sends as
 * WM_DELETE_WINDOW, the close box's request.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

#define WM_SYSCOMMAND 0x0112
#define SC_CLOSE 0xF060

typedef int (*WNDENUMPROC)(intptr_t hWnd, intptr_t lParam);

static int (*previous_handler)(Display *, XErrorEvent *);

/* A window may go away while it is read; its errors are dropped rather than ending the process. */
static int ignore_error(Display *display, XErrorEvent *error)
{
    return 0;
}

static Display *open_display(void)
{
    Display *display = XOpenDisplay(NULL);
    if (display != NULL)
        previous_handler = XSetErrorHandler(ignore_error);
    return display;
}

static void close_display(Display *display)
{
    XSync(display, False);
    XSetErrorHandler(previous_handler);
    XCloseDisplay(display);
}

/* Copies the window's property into text as bytes, cut to max - 1; gives the length copied. */
static int read_property(Display *display, Window window, const char *name, char *text, int max)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *value = NULL;
    int length = 0;

    if (max > 0)
        text[0] = '\0';
    if (XGetWindowProperty(display, window, XInternAtom(display, name, False), 0, 1024, False,
                           AnyPropertyType, &type, &format, &count, &after, &value) == Success && value != NULL)
    {
        if (format == 8 && max > 0)
        {
            length = (int)count < max - 1 ? (int)count : max - 1;
            memcpy(text, value, length);
            text[length] = '\0';
        }
        XFree(value);
    }
    return length;
}

static int window_text(Display *display, Window window, char *text, int max)
{
    int length = read_property(display, window, "_NET_WM_NAME", text, max);
    return length > 0 ? length : read_property(display, window, "WM_NAME", text, max);
}

int FindWindow(const char *lpClassName, const char *lpWindowName)
{
    Display *display = open_display();
    Window root, parent, *children = NULL, found = 0;
    unsigned int count, i;
    char text[1024];

    if (display == NULL)
        return 0;
    if (XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
    {
        for (i = 0; i < count && found == 0; i++)
        {
            XClassHint hint;
            window_text(display, children[i], text, sizeof text);
            if (lpWindowName != NULL && strcmp(text, lpWindowName) != 0)
                continue;
            if (lpClassName != NULL)
            {
                int same = 0;
                if (XGetClassHint(display, children[i], &hint))
                {
                    same = strcmp(hint.res_class, lpClassName) == 0;
                    XFree(hint.res_name);
                    XFree(hint.res_class);
                }
                if (!same)
                    continue;
            }
            found = children[i];
        }
        if (children != NULL)
            XFree(children);
    }
    close_display(display);
    return (int)found;
}

int SendMessage(int hWnd, unsigned int Msg, int wParam, int lParam)
{
    Display *display;
    XEvent event;

    if (hWnd == 0 || Msg != WM_SYSCOMMAND || wParam != SC_CLOSE)
        return 0;
    display = open_display();
    if (display == NULL)
        return 0;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)hWnd;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, (Window)hWnd, False, NoEventMask, &event);
    close_display(display);
    return 0;
}

int EnumWindows(WNDENUMPROC lpEnumFunc, intptr_t lParam)
{
    Display *display = open_display();
    Window root, parent, *children = NULL;
    unsigned int count = 0, i;

    if (display == NULL)
        return 0;
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    close_display(display);
    for (i = 0; i < count; i++)
    {
        if (!lpEnumFunc((intptr_t)children[i], lParam))
            break;
    }
    if (children != NULL)
        XFree(children);
    return 1;
}

int GetWindowText(intptr_t hWnd, char *lpString, int nMaxCount)
{
    Display *display = open_display();
    int length;

    if (display == NULL)
        return 0;
    length = window_text(display, (Window)hWnd, lpString, nMaxCount);
    close_display(display);
    return length;
}

unsigned int GetWindowModuleFileName(intptr_t hWnd, char *lpszFileName, unsigned int cchFileNameMax)
{
    Display *display = open_display();
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *value = NULL;
    long pid = 0;
    char exe[64];
    ssize_t length = 0;

    if (cchFileNameMax > 0)
        lpszFileName[0] = '\0';
    if (display == NULL)
        return 0;
    if (XGetWindowProperty(display, (Window)hWnd, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
                           XA_CARDINAL, &type, &format, &count, &after, &value) == Success && value != NULL)
    {
        if (count == 1)
            pid = *(long *)value;
        XFree(value);
    }
    close_display(display);
    if (pid > 0 && cchFileNameMax > 0)
    {
        snprintf(exe, sizeof exe, "/proc/%ld/exe", pid);
        length = readlink(exe, lpszFileName, cchFileNameMax - 1);
        length = length < 0 ? 0 : length;
        lpszFileName[length] = '\0';
    }
    return (unsigned int)length;
}
