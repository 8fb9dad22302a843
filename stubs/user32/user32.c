/* Stand-in for the SendMessage and PostMessage of user32.dll, which Mono on Linux lacks.
   Each call is delivered to window hWnd on the same X display the way Mono's own PostMessage
   does: an X ClientMessage of type _SWF_PostMessageAtom, format 32, data hWnd, Msg, wParam,
   lParam. Mono hands it to that window's WndProc, also across processes. */
#include <X11/Xlib.h>
#include <pthread.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *own;
static int failed;
static int (*previous)(Display *, XErrorEvent *);

/* A failed delivery must not end the process, as Xlib's default handler would */
static int on_error(Display *display, XErrorEvent *error)
{
    if (display == own) {
        failed = 1;
        return 0;
    }
    return previous ? previous(display, error) : 0;
}

int PostMessage(int hWnd, unsigned int Msg, int wParam, int lParam)
{
    int delivered = 0;

    pthread_mutex_lock(&lock);
    if (!own && (own = XOpenDisplay(NULL)) != NULL)
        previous = XSetErrorHandler(on_error);
    if (own && hWnd) {
        XEvent event = { 0 };
        event.xclient.type = ClientMessage;
        event.xclient.window = (Window)(unsigned int)hWnd;
        event.xclient.message_type = XInternAtom(own, "_SWF_PostMessageAtom", False);
        event.xclient.format = 32;
        event.xclient.data.l[0] = hWnd;
        event.xclient.data.l[1] = Msg;
        event.xclient.data.l[2] = wParam;
        event.xclient.data.l[3] = lParam;
        failed = 0;
        XSendEvent(own, event.xclient.window, False, NoEventMask, &event);
        XSync(own, False);
        delivered = !failed;
    }
    pthread_mutex_unlock(&lock);
    return delivered;
}

int SendMessage(int hWnd, unsigned int Msg, int wParam, int lParam)
{
    PostMessage(hWnd, Msg, wParam, lParam);
    return 0;
}
