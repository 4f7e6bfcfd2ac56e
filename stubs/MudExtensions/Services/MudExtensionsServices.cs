// Stands in for the MudExtensions package (CodeBeam.MudBlazor.Extensions): its Services namespace.
// The project imports the namespace but uses no type from it; this empty class only makes the
// namespace exist so that `using MudExtensions.Services;` compiles.
namespace MudExtensions.Services;

public static class MudExtensionsServices
{
}
