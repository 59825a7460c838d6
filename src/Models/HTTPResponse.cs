/*
 * Holds a reply's message, numeric status, and problem fields such as title and traceId.
 */
namespace GarreZo.Models;

public class HTTPResponse
{
    public string? message;
    public string? type;
    public string? title;
    public int status;
    public string? detail;
    public string? traceId;
}
