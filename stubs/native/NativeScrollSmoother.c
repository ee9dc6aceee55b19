/*
 * Stand-in for NativeScrollSmoother.dll, the native scroll engine, which can't be had off Windows.
 * Built with gcc when the program is not built on Windows and placed next to PririNix.exe as
 * libNativeScrollSmoother.so, where Mono looks for NativeScrollSmoother.dll.
 *
 * Each PushScrollEvent is spread over `steps` frames `delay` ms apart and scaled by `multiplier`;
 * a notch that quickly follows the one before counts more (acceleration), and the scroll runs out
 * in a decaying tail (inertia). Each frame that would be sent to the window is printed on
 * standard output as one line: "scroll <window> <x> <y> <delta>".
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <time.h>

/* Notches closer together than this get the acceleration boost, more the closer they are. */
#define ACCEL_WINDOW_MS 250.0

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static pthread_t worker;
static int running;

static int steps = 8, delay = 10;
static double multiplier = 1.0, acceleration = 0.0, inertia = 0.0;

/* Scroll still owed: `body` over `frames_left` frames, then `velocity` decaying as the tail.
 * `carry` keeps the fractions that whole-number deltas leave behind. */
static double body, velocity, carry, last_push_ms = -1e9;
static int frames_left;
static void *window;
static int pos_x, pos_y;

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

void SetSmoothingParameters(int s, int d, double m, double a, double i)
{
    pthread_mutex_lock(&lock);
    steps = s > 0 ? s : 1;
    delay = d > 0 ? d : 1;
    multiplier = m;
    acceleration = a;
    inertia = i;
    pthread_mutex_unlock(&lock);
}

void PushScrollEvent(int delta, void *hwnd, int x, int y)
{
    pthread_mutex_lock(&lock);
    double t = now_ms(), gap = t - last_push_ms;
    last_push_ms = t;
    double boost = gap < ACCEL_WINDOW_MS ? 1.0 + acceleration * (1.0 - gap / ACCEL_WINDOW_MS) : 1.0;
    /* Turning the wheel the other way drops what was still owed the old way. */
    if ((body + velocity) * delta < 0)
        body = velocity = carry = 0;
    body += delta * multiplier * boost;
    frames_left = steps;
    window = hwnd;
    pos_x = x;
    pos_y = y;
    pthread_cond_signal(&wake);
    pthread_mutex_unlock(&lock);
}

static void *run(void *unused)
{
    (void)unused;
    pthread_mutex_lock(&lock);
    while (running)
    {
        if (frames_left == 0 && velocity == 0)
        {
            pthread_cond_wait(&wake, &lock);
            continue;
        }
        double amount;
        if (frames_left > 0)
        {
            amount = body / frames_left;
            body -= amount;
            /* The tail starts from the last frame's speed; inertia 0 has none, 2 keeps 2/3 a frame. */
            if (--frames_left == 0)
                velocity = amount * inertia / (1.0 + inertia);
        }
        else
        {
            amount = velocity;
            velocity *= inertia / (1.0 + inertia);
            if (fabs(velocity) < 1.0)
                velocity = 0;
        }
        carry += amount;
        int d = (int)carry;
        carry -= d;
        if (d != 0)
        {
            printf("scroll %p %d %d %d\n", window, pos_x, pos_y, d);
            fflush(stdout);
        }
        int wait_ms = delay;
        pthread_mutex_unlock(&lock);
        struct timespec pause = { wait_ms / 1000, (wait_ms % 1000) * 1000000L };
        nanosleep(&pause, NULL);
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

void StartSmoothScroll(void)
{
    pthread_mutex_lock(&lock);
    if (!running)
    {
        running = 1;
        body = velocity = carry = 0;
        frames_left = 0;
        pthread_create(&worker, NULL, run, NULL);
    }
    pthread_mutex_unlock(&lock);
}

void StopSmoothScroll(void)
{
    pthread_mutex_lock(&lock);
    int was_running = running;
    running = 0;
    pthread_cond_signal(&wake);
    pthread_mutex_unlock(&lock);
    if (was_running)
        pthread_join(worker, NULL);
}
