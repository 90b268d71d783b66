// Stand-in for the framework's System.Deployment (ClickOnce), which Mono lacks: the program here is never network-deployed.
namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        public static bool IsNetworkDeployed
        {
            // Fixed at false in this stub, unlike the framework's property, which is true for an
            // application launched through ClickOnce.
            get { return false; }
        }
    }
}
