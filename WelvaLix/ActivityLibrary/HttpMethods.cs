/*
 * Lists the HTTP verbs; SendHttpRequest uses each name as the request method text.
 */
namespace WelvaLix.ActivityLibrary
{
    public enum HttpMethods
    {
        POST,
        GET,
        PUT,
        DELETE,
    }
}
