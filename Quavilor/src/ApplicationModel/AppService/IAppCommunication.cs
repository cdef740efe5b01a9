/*
 * Contract for stopping an app service and checking its connection.
 */
namespace Quavilor.ApplicationModel.AppService
{
    public interface IAppCommunication
    {
        void StopAppService();

        bool IsAppServiceConnected();
    }
}
