/*
 * Stand-in for the radar program that NORDALIOApi.Init starts (RadarPath) and looks for by name
 * (RadarProcessName). Each line on its standard input, such as 1 or 0, goes out as the UTF-8
 * datagram "Sense:<line>" to UDP 127.0.0.1:18888; at the end of its input it keeps running.
 */
#include <arpa/inet.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

int main(void)
{
    char line[256], msg[300];
    struct sockaddr_in to = {0};
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    to.sin_family = AF_INET;
    to.sin_port = htons(18888);
    to.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    while (fgets(line, sizeof line, stdin)) {
        line[strcspn(line, "\r\n")] = 0;
        int n = snprintf(msg, sizeof msg, "Sense:%s", line);
        sendto(s, msg, n, 0, (struct sockaddr *)&to, sizeof to);
    }
    for (;;)
        pause();
}
