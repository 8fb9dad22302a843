/* Stand-in for the client application that commands the sensor interface.
   Finds the interface's window by its title, makes a window of its own to receive on, sends
   the commands read from standard input, one a line:
       MSG [WPARAM [LPARAM]]   in decimal; WPARAM "self" is this client's own window
       sleep SECONDS           waits while still receiving
   and prints each message posted back to it as "MSG WPARAM LPARAM". */
#include <X11/Xlib.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/time.h>

static Display *display;
static Atom post_atom;

static Window find_titled(Window window, const char *title)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned int count, i;
    char *name = NULL;

    if (XFetchName(display, window, &name) && name) {
        int same = strcmp(name, title) == 0;
        XFree(name);
        if (same)
            return window;
    }
    if (!XQueryTree(display, window, &root, &parent, &children, &count))
        return 0;
    for (i = 0; i < count && !found; i++)
        found = find_titled(children[i], title);
    if (children)
        XFree(children);
    return found;
}

/* Under Mono the form's Handle is the first child of the titled window */
static Window find_interface(const char *title)
{
    Window root, parent, *children = NULL, handle = 0;
    unsigned int count;
    Window titled = find_titled(DefaultRootWindow(display), title);

    if (titled && XQueryTree(display, titled, &root, &parent, &children, &count) && count > 0)
        handle = children[0];
    if (children)
        XFree(children);
    return handle;
}

static void receive(double seconds)
{
    struct timeval end, now;
    gettimeofday(&end, NULL);
    end.tv_sec += (long)seconds;
    end.tv_usec += (long)((seconds - (long)seconds) * 1e6);
    for (;;) {
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type == ClientMessage && event.xclient.message_type == post_atom)
                printf("%ld %ld %ld\n", event.xclient.data.l[1], event.xclient.data.l[2], event.xclient.data.l[3]);
        }
        fflush(stdout);
        gettimeofday(&now, NULL);
        long wait = (end.tv_sec - now.tv_sec) * 1000000L + (end.tv_usec - now.tv_usec);
        if (wait <= 0)
            return;
        fd_set fds;
        FD_ZERO(&fds);
        FD_SET(ConnectionNumber(display), &fds);
        struct timeval timeout = { wait / 1000000L, wait % 1000000L };
        select(ConnectionNumber(display) + 1, &fds, NULL, NULL, &timeout);
    }
}

int main(int argc, char **argv)
{
    const char *title = argc > 1 ? argv[1] : ">xView 3D<";
    char line[256], word[3][64];
    int tries;

    display = XOpenDisplay(NULL);
    if (!display) {
        fprintf(stderr, "cannot open the display\n");
        return 1;
    }
    post_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    Window self = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0);

    Window target = 0;
    for (tries = 0; tries < 100 && !(target = find_interface(title)); tries++)
        receive(0.1);
    if (!target) {
        fprintf(stderr, "no window titled %s\n", title);
        return 1;
    }

    while (fgets(line, sizeof line, stdin)) {
        int n = sscanf(line, "%63s %63s %63s", word[0], word[1], word[2]);
        if (n <= 0)
            continue;
        if (strcmp(word[0], "sleep") == 0) {
            receive(n > 1 ? atof(word[1]) : 1);
            continue;
        }
        XEvent event = { 0 };
        event.xclient.type = ClientMessage;
        event.xclient.window = target;
        event.xclient.message_type = post_atom;
        event.xclient.format = 32;
        event.xclient.data.l[0] = (long)target;
        event.xclient.data.l[1] = atol(word[0]);
        event.xclient.data.l[2] = n > 1 ? (strcmp(word[1], "self") == 0 ? (long)self : atol(word[1])) : 0;
        event.xclient.data.l[3] = n > 2 ? atol(word[2]) : 0;
        XSendEvent(display, target, False, NoEventMask, &event);
        XFlush(display);
        receive(0);
    }
    receive(0.5);
    XCloseDisplay(display);
    return 0;
}
