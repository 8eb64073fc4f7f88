/* Stand-in for user32.dll's SendMessage on Linux. Mono loads this library (libuser32.dll.so,
   beside the assemblies) for [DllImport("user32.dll")], and each call is handed to the managed
   handler that the program registered at start (SendMessageHandler.Register). */
#include <stdint.h>

typedef intptr_t (*send_message_handler)(intptr_t hwnd, int32_t msg, intptr_t wparam, intptr_t lparam);

static send_message_handler handler;

void SetSendMessageHandler(send_message_handler h)
{
    handler = h;
}

intptr_t SendMessage(intptr_t hwnd, int32_t msg, intptr_t wparam, intptr_t lparam)
{
    return handler ? handler(hwnd, msg, wparam, lparam) : 0;
}

intptr_t SendMessageA(intptr_t hwnd, int32_t msg, intptr_t wparam, intptr_t lparam)
{
    return SendMessage(hwnd, msg, wparam, lparam);
}

intptr_t SendMessageW(intptr_t hwnd, int32_t msg, intptr_t wparam, intptr_t lparam)
{
    return SendMessage(hwnd, msg, wparam, lparam);
}
