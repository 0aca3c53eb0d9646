namespace BribeRio.SharedModels.Licensing.Dtos
{
    // Anfragen an den Lizenzdienst (IDeviceActivationService). Ihre Felder füllt der Dienst,
    // der sie sendet; in diesem Teil liest sie niemand.

    public class DeviceRegisterRequest
    {
    }

    public class DeviceValidateRequest
    {
    }

    public class DeviceReactivateRequest
    {
    }
}
