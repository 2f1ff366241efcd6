using System;
using LaerdalSimulatorAPI;
using System.Windows.Threading;
using DallaVel.Properties;
using System.Windows;

namespace DallaVel
{
    /**
     * Main class for DallaVel
     * 
     * Make sure this implements the interface IPlugin.
     */
    public class Plugin : IPlugin
    {
        ContainerView containerView;
        ContainerViewModel containerViewModel;

        public Plugin()
        {
        }

        /**
         * Create method, the contructor of the plugin
         */
        public void Create()
        {
            // On failure the message is shown and Create returns normally. Fields assigned before
            // the throw keep their values.
            try
            {
                containerViewModel = new ContainerViewModel();

                containerView = new ContainerView();
                containerView.DataContext = containerViewModel;

                // Registered after the view model and view are built, so errors in their
                // constructors go to the catches below, not MyHandler.
                AppDomain.CurrentDomain.UnhandledException += MyHandler;
            }
            catch (ConstructorException e)
            {
                MessageBox.Show(e.Message, "Startup error!", MessageBoxButton.OK);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Startup error!", MessageBoxButton.OK);
            }
        }


        /**
         * Function that handles application crashes. Upon crash it will log what happened
         * and show the error to the user.
         */
        private void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            Console.WriteLine("MyHandler caught : " + e.Message);
            // Log before the message box. When IsTerminating is true the process ends once this
            // handler returns, and MessageBox blocks until dismissed.
            Logger.Instance().error("Unhandled error was caught", e);
            Console.WriteLine("Runtime terminating: {0}", args.IsTerminating);
            MessageBox.Show(e.Message, "Unhandled error!", MessageBoxButton.OK);
        }

        /**
         * Function that is called when the simulator is starting up and you have the chance to handle setup parameters.
         */
        public void SetupParameters()
        {
            // Create has already shown why the plugin could not be built.
            if (containerView == null)
            {
                return;
            }
            try
            {
                // A false result disables the whole plugin view instead of throwing. Only
                // SetupParametersException is shown here; other exceptions propagate to the
                // caller.
                if (!containerViewModel.SetupParameters())
                {
                    containerView.IsEnabled = false;
                }
                
            }
            catch (SetupParametersException e)
            {
                containerView.showErrorMessage(e);
            }
        }

        /**
         * Method that should return the content to display in the plugin display area.
         */
        public Object Content
        {
            get
            {
                return containerView;
            }
        }

        /**
         * Method that should return the resource name of the plugin.
         * Make sure this is a resource id registered in the Resource
         * file that should be localized.
         * Example: Resources.DisplayName
         */
        public string DisplayName
        {
            get
            {
                return Resources.DisplayName;
            }
        }

        public void PrepareToClose()
        {
            if (containerViewModel != null)
            {
                containerViewModel.PrepareToClose();
            }
        }
    }

}
