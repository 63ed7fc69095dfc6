/*
 * Stand-in for the few Windows functions (user32.dll, kernel32.dll) the program calls through
 * DllImport, for Mono on Linux/X11. Built twice by src/RalleRio/RalleRio.csproj, as
 * libuser32.so and libkernel32.so, beside the exe.
 *
 * FindWindow, PostMessage and SetForegroundWindow work on the X display that Mono's Windows
 * Forms uses: a form's title is the name of its top-level ("whole") X window, its Handle is that
 * window's first child, and Mono's X11 backend dispatches a "_SWF_PostMessageAtom" client
 * message (l[0] hwnd, l[1] msg, l[2] wParam, l[3] lParam) to that control's WndProc.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

/* kernel32 */

short QueryPerformanceCounter(int64_t *count)
{
	struct timespec ts;
	if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
		return 0;
	*count = (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
	return 1;
}

short QueryPerformanceFrequency(int64_t *frequency)
{
	*frequency = 1000000000LL;
	return 1;
}

/* user32 */

static int ignore_error(Display *dpy, XErrorEvent *e)
{
	return 0;
}

/* The error handler is process-wide, so the previous one (Mono's own) is put back on close. */
static XErrorHandler previous_handler;

static Display *open_display(void)
{
	Display *dpy = XOpenDisplay(NULL);
	if (dpy)
		previous_handler = XSetErrorHandler(ignore_error);
	return dpy;
}

static void close_display(Display *dpy)
{
	XSync(dpy, False);
	XSetErrorHandler(previous_handler);
	XCloseDisplay(dpy);
}

static int has_name(Display *dpy, Window w, const char *title)
{
	Atom utf8 = XInternAtom(dpy, "UTF8_STRING", False);
	Atom type;
	int format, found = 0;
	unsigned long n, after;
	unsigned char *data = NULL;
	char *name = NULL;

	if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False, utf8,
			&type, &format, &n, &after, &data) == Success && data) {
		found = strcmp((char *)data, title) == 0;
		XFree(data);
	}
	if (!found && XFetchName(dpy, w, &name) && name) {
		found = strcmp(name, title) == 0;
		XFree(name);
	}
	return found;
}

static Window first_child(Display *dpy, Window w)
{
	Window root, parent, *children = NULL, child = 0;
	unsigned int n = 0;
	if (XQueryTree(dpy, w, &root, &parent, &children, &n) && n > 0)
		child = children[0];
	if (children)
		XFree(children);
	return child;
}

/* Searches level by level from the root, a few levels deep, and returns the first child of the
 * window named lpWindowName. The class name is not used. */
intptr_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
	Display *dpy;
	Window *level, *next, found = 0;
	size_t count, ncount, i;
	int depth;

	if (!lpWindowName || !(dpy = open_display()))
		return 0;
	level = malloc(sizeof(Window));
	level[0] = DefaultRootWindow(dpy);
	count = 1;
	for (depth = 0; depth < 4 && count > 0 && !found; depth++) {
		next = NULL;
		ncount = 0;
		for (i = 0; i < count && !found; i++) {
			Window root, parent, *children = NULL;
			unsigned int n = 0, j;
			if (!XQueryTree(dpy, level[i], &root, &parent, &children, &n))
				continue;
			for (j = 0; j < n && !found; j++)
				if (has_name(dpy, children[j], lpWindowName))
					found = first_child(dpy, children[j]);
			next = realloc(next, (ncount + n) * sizeof(Window));
			if (n > 0)
				memcpy(next + ncount, children, n * sizeof(Window));
			ncount += n;
			if (children)
				XFree(children);
		}
		free(level);
		level = next;
		count = ncount;
	}
	free(level);
	close_display(dpy);
	return (intptr_t)found;
}

int PostMessage(intptr_t hWnd, int Msg, intptr_t wParam, intptr_t lParam)
{
	Display *dpy;
	XEvent ev;
	Status ok;

	if (!hWnd || !(dpy = open_display()))
		return 0;
	memset(&ev, 0, sizeof(ev));
	ev.xclient.type = ClientMessage;
	ev.xclient.window = (Window)hWnd;
	ev.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
	ev.xclient.format = 32;
	ev.xclient.data.l[0] = (long)hWnd;
	ev.xclient.data.l[1] = Msg;
	ev.xclient.data.l[2] = (long)wParam;
	ev.xclient.data.l[3] = (long)lParam;
	ok = XSendEvent(dpy, (Window)hWnd, False, 0, &ev);
	close_display(dpy);
	return ok != 0;
}

/* Raises the top-level window that holds hWnd and gives hWnd the input focus. */
int SetForegroundWindow(intptr_t hWnd)
{
	Display *dpy;
	Window w = (Window)hWnd, root, parent, *children = NULL;
	unsigned int n;

	if (!hWnd || !(dpy = open_display()))
		return 0;
	while (XQueryTree(dpy, w, &root, &parent, &children, &n)) {
		if (children)
			XFree(children);
		children = NULL;
		if (parent == root || parent == 0)
			break;
		w = parent;
	}
	XRaiseWindow(dpy, w);
	XSetInputFocus(dpy, (Window)hWnd, RevertToParent, CurrentTime);
	close_display(dpy);
	return 1;
}
