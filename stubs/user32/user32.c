/* Stand-in for the four calls of Windows' user32.dll that FocusLock makes, on X11 for Mono on
   Linux. A window handle is an X window id. Build: cc -shared -fPIC -o libuser32.so user32.c -lX11 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>

static Display *display;
static int Ignore(Display *d, XErrorEvent *e) { return 0; }
static XErrorHandler Open(void)
{
  if (!display) display = XOpenDisplay(NULL);
  return display ? XSetErrorHandler(Ignore) : NULL;
}
static void Close(XErrorHandler previous) { XSync(display, False); XSetErrorHandler(previous); }

/* The top-level window (a child of the root) that holds the input focus, or 0. */
Window GetForegroundWindow(void)
{
  XErrorHandler previous = Open(); if (!display) return 0;
  Window w, root, parent, *children; unsigned int n; int revert;
  XGetInputFocus(display, &w, &revert);
  while (w != None && w != PointerRoot && XQueryTree(display, w, &root, &parent, &children, &n))
  {
    if (children) XFree(children);
    if (parent == root) break;
    w = parent;
  }
  Close(previous);
  return w == PointerRoot ? 0 : w;
}

/* Writes the window's _NET_WM_PID, or 0 when it has none. */
unsigned int GetWindowThreadProcessId(Window w, unsigned int *pid)
{
  *pid = 0; if (!w) return 0;
  XErrorHandler previous = Open(); if (!display) return 0;
  Atom type; int format; unsigned long count, after; unsigned char *data = NULL;
  if (XGetWindowProperty(display, w, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data)
  {
    if (count == 1) *pid = (unsigned int)*(unsigned long *)data;
    XFree(data);
  }
  Close(previous);
  return *pid;
}

/* 6 minimizes: with no window manager, the window is unmapped. 9 restores: mapped and raised. */
int ShowWindowAsync(Window w, int cmd)
{
  XErrorHandler previous = Open(); if (!display) return 0;
  if (cmd == 6) XUnmapWindow(display, w);
  else if (cmd == 9) XMapRaised(display, w);
  Close(previous);
  return 1;
}

int SetForegroundWindow(Window w)
{
  XErrorHandler previous = Open(); if (!display) return 0;
  XWindowAttributes a;
  XRaiseWindow(display, w);
  if (XGetWindowAttributes(display, w, &a) && a.map_state == IsViewable) XSetInputFocus(display, w, RevertToParent, CurrentTime);
  Close(previous);
  return 1;
}
