/*
 * Checks for a ClickOnce update, installs it in place and relaunches the application after an
 * update is installed. CheckForUpdates and CheckForUpdatesSilently each check for network
 * deployment and then call CheckForClickOnceUpdateSilently, ignoring its result. That method
 * checks for and downloads the update on the caller's thread. It then schedules the relaunch on a
 * thread-pool continuation that marshals back to the WPF dispatcher: after 1.5 s it starts a new
 * instance, and 0.5 s later it shuts the current one down. Failures in the check or the download
 * are logged and give a false return rather than an exception.
 */
using System;
using System.Deployment.Application;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using EpbSharedLib.SharedClasses;

namespace MinoFen
{
    public class AutoUpdateManager
    {
        /// <summary>
        /// Returns true only when an update was installed and the relaunch has been scheduled. The
        /// relaunch itself happens about two seconds later, after this method has returned.
        /// </summary>
        public bool CheckForClickOnceUpdateSilently()
        {
            try
            {
                // CurrentDeployment throws when the application is not network deployed, so this
                // guard has to come first.
                if (!ApplicationDeployment.IsNetworkDeployed)
                {
                    ELogger.Log("Not ClickOnce deployed. Skipping update check.");
                    return false;
                }

                ApplicationDeployment updateFinder = ApplicationDeployment.CurrentDeployment;
                UpdateCheckInfo info = null;

                try
                {
                    ELogger.Log("Checking for ClickOnce update silently...");
                    // Network or manifest errors during the check are caught here, so an
                    // unreachable update location only yields false.
                    info = updateFinder.CheckForDetailedUpdate();
                }
                catch (Exception ex)
                {
                    ELogger.Log($"Silent update check failed: {ex.Message}");
                    return false;
                }

                if (info.UpdateAvailable)
                {
                    ELogger.Log($"Update available → version: {info.AvailableVersion}");

                    try
                    {
                        // Update blocks until the new version is installed, but this process keeps
                        // running the old code until it restarts.
                        updateFinder.Update();
                        ELogger.Log("Update downloaded and installed");
                    }
                    catch (Exception ex)
                    {
                        ELogger.Log("Update failed: " + ex.Message);
                        return false;
                    }

                    // Give the update a moment to complete, then restart
                    Task.Delay(1500).ContinueWith(_ =>
                    {
                        // The continuation runs on a thread-pool thread. Application is a
                        // dispatcher-bound object, so the restart and Shutdown are invoked back on
                        // its UI thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                ELogger.Log("Restarting application for update...");

                                // Get the path to the application
                                string appPath = Assembly.GetExecutingAssembly().Location;

                                // Check if this is a ClickOnce application
                                if (ApplicationDeployment.IsNetworkDeployed)
                                {
                                    // For ClickOnce apps, use the ActivationUri if available
                                    string activationUri = ApplicationDeployment.CurrentDeployment.ActivationUri?.ToString();

                                    // Opening the activation URI through the shell relaunches
                                    // through ClickOnce, so the newly installed version runs.
                                    // Without an activation URI, the deployment's update location
                                    // is opened instead.
                                    if (!string.IsNullOrEmpty(activationUri))
                                    {
                                        // Start the app using ClickOnce protocol
                                        Process.Start(new ProcessStartInfo
                                        {
                                            FileName = activationUri,
                                            UseShellExecute = true
                                        });
                                    }
                                    else
                                    {
                                        // Fallback: start from the deployment path
                                        string deploymentPath = ApplicationDeployment.CurrentDeployment.UpdateLocation.ToString();
                                        Process.Start(new ProcessStartInfo
                                        {
                                            FileName = deploymentPath,
                                            UseShellExecute = true
                                        });
                                    }
                                }
                                else
                                {
                                    // For non-ClickOnce apps, just restart the current path
                                    Process.Start(new ProcessStartInfo
                                    {
                                        FileName = appPath,
                                        UseShellExecute = true
                                    });
                                }

                                // Give the new instance a moment to start, then shutdown current instance
                                Task.Delay(500).ContinueWith(__ =>
                                {
                                    // The second delay gives the new process time to start before
                                    // this instance exits.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        Application.Current.Shutdown();
                                    });
                                });
                            }
                            catch (Exception ex)
                            {
                                // If launching the new instance throws, the current one still
                                // shuts down, and no instance is left running.
                                ELogger.Log("Error restarting application: " + ex.Message);
                                // If restart fails, just shut down
                                Application.Current.Shutdown();
                            }
                        });
                    });

                    // True is returned at once, while the relaunch is still waiting on the timer.
                    return true;
                }
                else
                {
                    ELogger.Log("No update available.");
                }

                return false;
            }
            catch (Exception ex)
            {
                ELogger.Log("Silent update error: " + ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Checks only for network deployment before running the update check. Neither this method
        /// nor CheckForUpdatesSilently shows any UI.
        /// </summary>
        public void CheckForUpdates()
        {
            // ClickOnce update check for ClickOnce deployed applications
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                ELogger.Log("Application is ClickOnce deployed - checking for updates");
                CheckForClickOnceUpdateSilently();
            }
            else
            {
                ELogger.Log("Application is not ClickOnce deployed - update check skipped");
            }
        }

        public void CheckForUpdatesSilently()
        {
            // Silent ClickOnce update check that doesn't show UI
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                ELogger.Log("Application is ClickOnce deployed - checking for updates silently");
                CheckForClickOnceUpdateSilently();
            }
            else
            {
                ELogger.Log("Application is not ClickOnce deployed - update check skipped");
            }
        }
    }
}
