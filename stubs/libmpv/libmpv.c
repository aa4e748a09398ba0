/*
 * Stand-in for the Windows libmpv-2.dll that SytaTix ships beside its exe.
 * Every call is handed on to Debian's libmpv.so.2 (mpv 0.35), loaded at run time.
 * Only what the newer Windows build accepts and 0.35 refuses is bridged:
 * the options input-cursor-passthrough and drag-and-drop, gpu-api=d3d11 (OpenGL
 * through Mesa here), frame-step's count and flags, and screenshot-raw's bgra format.
 * Like the Windows window, the engine's embedded window stays beneath the player's own controls.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <mpv/client.h>

static void *engine;

__attribute__((constructor)) static void load_engine(void)
{
    engine = dlopen("libmpv.so.2", RTLD_NOW | RTLD_LOCAL);
}

#define ENGINE(name) ((__typeof__(&name))dlsym(engine, #name))

static int is(const char *value, const char *expected)
{
    return value && strcmp(value, expected) == 0;
}

mpv_handle *mpv_create(void)
{
    return engine ? ENGINE(mpv_create)() : NULL;
}

int mpv_initialize(mpv_handle *ctx) { return ENGINE(mpv_initialize)(ctx); }
void mpv_terminate_destroy(mpv_handle *ctx) { ENGINE(mpv_terminate_destroy)(ctx); }
int mpv_observe_property(mpv_handle *ctx, uint64_t reply_userdata, const char *name, mpv_format format) { return ENGINE(mpv_observe_property)(ctx, reply_userdata, name, format); }
void mpv_wakeup(mpv_handle *ctx) { ENGINE(mpv_wakeup)(ctx); }
int mpv_set_property(mpv_handle *ctx, const char *name, mpv_format format, void *data) { return ENGINE(mpv_set_property)(ctx, name, format, data); }
int mpv_get_property(mpv_handle *ctx, const char *name, mpv_format format, void *data) { return ENGINE(mpv_get_property)(ctx, name, format, data); }
char *mpv_get_property_string(mpv_handle *ctx, const char *name) { return ENGINE(mpv_get_property_string)(ctx, name); }
const char *mpv_error_string(int error) { return ENGINE(mpv_error_string)(error); }
void mpv_free(void *data) { ENGINE(mpv_free)(data); }
void mpv_free_node_contents(mpv_node *node) { ENGINE(mpv_free_node_contents)(node); }

int mpv_set_option_string(mpv_handle *ctx, const char *name, const char *data)
{
    if (is(name, "gpu-api") && is(data, "d3d11"))
    {
        int error = ENGINE(mpv_set_option_string)(ctx, "gpu-sw", "yes");
        return error < 0 ? error : ENGINE(mpv_set_option_string)(ctx, name, "opengl");
    }
    int error = ENGINE(mpv_set_option_string)(ctx, name, data);
    if (error == MPV_ERROR_OPTION_NOT_FOUND && (is(name, "input-cursor-passthrough") || is(name, "drag-and-drop")))
        return 0;
    return error;
}

int mpv_command(mpv_handle *ctx, const char **args)
{
    if (is(args[0], "frame-step"))
    {
        const char *step[] = { "frame-step", NULL };
        return ENGINE(mpv_command)(ctx, step);
    }
    return ENGINE(mpv_command)(ctx, args);
}

static mpv_node *entry(mpv_node *map, const char *key, mpv_format format)
{
    for (int i = 0; i < map->u.list->num; i++)
        if (is(map->u.list->keys[i], key) && map->u.list->values[i].format == format)
            return &map->u.list->values[i];
    return NULL;
}

static void make_bgra(mpv_node *frame)
{
    mpv_node *format = entry(frame, "format", MPV_FORMAT_STRING);
    mpv_node *width = entry(frame, "w", MPV_FORMAT_INT64), *height = entry(frame, "h", MPV_FORMAT_INT64);
    mpv_node *stride = entry(frame, "stride", MPV_FORMAT_INT64), *data = entry(frame, "data", MPV_FORMAT_BYTE_ARRAY);
    if (!format || !is(format->u.string, "bgr0") || !width || !height || !stride || !data)
        return;
    unsigned char *pixels = data->u.ba->data;
    for (int64_t y = 0; y < height->u.int64; y++)
        for (int64_t x = 0; x < width->u.int64; x++)
            pixels[y * stride->u.int64 + x * 4 + 3] = 0xff;
    memcpy(format->u.string, "bgra", 4);
}

int mpv_command_ret(mpv_handle *ctx, const char **args, mpv_node *result)
{
    if (is(args[0], "screenshot-raw") && args[1] && is(args[2], "bgra"))
    {
        const char *raw[] = { args[0], args[1], NULL };
        int error = ENGINE(mpv_command_ret)(ctx, raw, result);
        if (error >= 0 && result->format == MPV_FORMAT_NODE_MAP)
            make_bgra(result);
        return error;
    }
    return ENGINE(mpv_command_ret)(ctx, args, result);
}

/* Windows creates a new child window beneath its siblings; X11 puts it on top, over the player's controls. */
static void lower_engine_window(mpv_handle *ctx)
{
    int64_t parent = 0;
    Display *display;
    if (ENGINE(mpv_get_property)(ctx, "wid", MPV_FORMAT_INT64, &parent) < 0 || parent <= 0 || !(display = XOpenDisplay(NULL)))
        return;
    Window root, owner, *children = NULL;
    unsigned int count = 0;
    if (XQueryTree(display, (Window)parent, &root, &owner, &children, &count))
    {
        for (unsigned int i = 0; i < count; i++)
        {
            XClassHint hint = { 0 };
            if (!XGetClassHint(display, children[i], &hint))
                continue;
            if (is(hint.res_class, "mpv"))
                XLowerWindow(display, children[i]);
            XFree(hint.res_name);
            XFree(hint.res_class);
        }
        XFree(children);
    }
    XCloseDisplay(display);
}

mpv_event *mpv_wait_event(mpv_handle *ctx, double timeout)
{
    mpv_event *event = ENGINE(mpv_wait_event)(ctx, timeout);
    if (event->event_id == MPV_EVENT_VIDEO_RECONFIG)
        lower_engine_window(ctx);
    return event;
}
