namespace AlneVan.Audio;

/// <summary>
/// The primary output to the virtual cable's render endpoint. It is the same WASAPI output as
/// WasapiOutputService, which already marks a cable endpoint as virtual from its name.
/// </summary>
public sealed class WasapiVirtualOutputService : WasapiOutputService;
