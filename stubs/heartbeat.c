/*
 * Stand-in for the server processes ri_app and VoiceConferenceApplication, built as two
 * executables of those names (ALIVE_MESSAGE tells them apart): each sends its alive message by
 * UDP to 127.0.0.1 every second, on the port named by HEARTBEAT_PORT (default 6799).
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

int main(void)
{
    const char *port = getenv("HEARTBEAT_PORT");
    struct sockaddr_in monitor;
    int sock = socket(AF_INET, SOCK_DGRAM, 0);

    if (sock < 0)
        return 1;
    memset(&monitor, 0, sizeof monitor);
    monitor.sin_family = AF_INET;
    monitor.sin_port = htons(port ? atoi(port) : 6799);
    monitor.sin_addr.s_addr = htonl(INADDR_LOOPBACK);

    for (;;) {
        sendto(sock, ALIVE_MESSAGE, strlen(ALIVE_MESSAGE), 0, (struct sockaddr *)&monitor, sizeof monitor);
        sleep(1);
    }
}
