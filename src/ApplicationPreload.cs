namespace PrilaNor.BISuit.Service.ScheduleCenter
{
    /**
     *  In .NET 4.5 version of the hosting environment, you are not required to do anything 
     *  else other than defining the preload class to ensure that the application starts 
     *  up as soon as possible, and initializes itself by calling required services, 
     *  warming up caches and so on. 
     * 
     */
    public class ApplicationPreload : System.Web.Hosting.IProcessHostPreloadClient
    {
        /** For IIS Express, We are required to specify the XML as following for wsHttpBinding:
         * 
         * <applicationPreload>
                <add name="PrilaNor.BISuit.Service.ScheduleCenter.ApplicationPreload" />
            </applicationPreload>
         * 
         * 
         */
        public void Preload(string[] parameters)
        {
            // Both this preload hook and Application_Start call Start; the bootstrapper's started
            // flag makes the second call a no-op.
            HangfireBootstrapper.Instance.Start();
        }
    }
}
