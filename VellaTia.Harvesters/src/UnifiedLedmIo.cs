/*
 * Reads LEDM data through a separate process. The constructor starts UnifiedIoLauncher.exe with a
 * guid, taken from the "UnifiedIoGuid" setting or freshly generated. It then opens a WCF channel
 * to that guid's endpoint and calls Initialize with the source and host, retrying while the
 * endpoint is not found. VerifyAddress and GetLedmData forward to this proxy, and VerifyAddress
 * reports false until Initialize has succeeded. Dispose kills the launcher if it is still running
 * and closes the channel, aborting it when it is faulted or closing throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using IXVEVO.SupportFramework.Common.Utilities;
using VellaTia.Common;
using VellaTia.Contracts;

namespace VellaTia.Harvesters
{
	public class UnifiedLedmIo : ILedmIo
	{
		/// <summary>
		/// Holds the channel from the last attempt; it stays null if the launcher could not be
		/// started.
		/// </summary>
		private readonly IUnifiedIoContract _proxy;
	    /// <summary>
	    /// Set only when the launcher is started; Dispose kills and releases it.
	    /// </summary>
	    Process _process;
	    /// <summary>
	    /// Set once Initialize went through; until then the reader answers that the address does not
	    /// verify.
	    /// </summary>
	    private readonly bool _initialized;

		public UnifiedLedmIo(UnifiedLedmSource source, string host)
		{
            // get the guid of that AnalyzerIO instance we should communicate with
		    var guid = SsfConfigurationManager.AppSettings["UnifiedIoGuid"];
		    // The same guid goes to the launcher and to the endpoint lookup, so a generated one
		    // still lets both sides meet.
		    if (guid == null)
		    {
		        guid = Guid.NewGuid().ToString();
		    }
		    
            DebugLog.LogDebugMessage(string.Format("[UnifiedLedmIo] Starting UnifiedIoLauncher with guid '{0}'", guid));

            // first up: start the LD Launcher
            if (StartLauncher(guid))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[UnifiedLedmIo] Start UnifiedIoLauncher successfully");

                // try for 10 times to launch the unified IO service
                for (int i = 0; i < 10; i++)
                {
                    // Each of up to 10 attempts builds a new factory and channel for the guid's
                    // endpoint.
                    var address = UnifiedIoEndpoint.GetServiceEndpoint(guid);

                    var factory = new ChannelFactory<IUnifiedIoContract>(
                        UnifiedIoEndpoint.CreateBinding(),
                        new EndpointAddress(address));

                    // prevent the client from freezing up
                    factory.Faulted += OnChannelFaulted;

                    _proxy = factory.CreateChannel();

                    var channel = (IContextChannel) _proxy;
                    // Each call on the proxy may run up to 10 minutes before timing out.
                    channel.OperationTimeout = new TimeSpan(0, 10, 0);

                    try
                    {
                        _proxy.Initialize(source, host);

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[UnifiedLedmIo] Call _proxy.Initialize() succeed.");

                        _initialized = true;
                        break;
                    }
                    catch (EndpointNotFoundException exception)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage(string.Format("[UnifiedLedmIo] [{0}] EndpointNotFoundException: {1}", i, exception.Message));
                        // the next attempt makes its own factory and channel
                        factory.Abort();
                    }
                    catch (Exception exception)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage(string.Format("[UnifiedLedmIo] [{0}] Exception: {1}", i, exception.Message));

                        // Any error other than a missing endpoint stops retrying and leaves the
                        // reader uninitialized.
                        break;
                    }

                    // Reached only after EndpointNotFoundException, since success and other errors
                    // break out, so retries are spaced one second apart.
                    Thread.Sleep(1000);
                }
            }
		}

	    /// <summary>
	    /// Only logs the fault; Dispose later checks the channel state and aborts a faulted
	    /// channel.
	    /// </summary>
	    private void OnChannelFaulted(object sender, EventArgs args)
	    {
	        DebugLog.LogDebugMessage(string.Format("Unified IO faulted: {0}, {1}", sender, args));
	    }

	    /// <summary>
	    /// Looks for the launcher in the directory of this assembly's code base. It returns false
	    /// if that directory or the executable is missing; otherwise it starts the launcher hidden
	    /// with the guid as its argument, waits one second and returns true.
	    /// </summary>
	    private bool StartLauncher(string guid)
        {
            // compute path for launcher
            string dir = Path.GetDirectoryName(new Uri(typeof(UnifiedLedmIo).Assembly.CodeBase).LocalPath);
            if (dir == null)
            {
                Console.WriteLine("Cannot find UnifiedIO launcher directory");
                DebugLog.LogDebugMessage("Cannot find UnifiedIO launcher directory");
                return false;
            }

            string fullPath = Path.Combine(dir, "UnifiedIoLauncher.exe");
            if (!File.Exists(fullPath))
            {
                Console.WriteLine("UnifiedIoLauncher.exe could not be found: '{0}'", fullPath);
                DebugLog.LogDebugMessage(string.Format("UnifiedIoLauncher.exe could not be found: '{0}'", fullPath));
                return false;
            }

            // create process start info
            var psi = new ProcessStartInfo()
                          {
                              Arguments = guid,
                              FileName = fullPath,
                              WindowStyle = ProcessWindowStyle.Hidden,
                          };

            // start the exe
            _process = Process.Start(psi);

            // now wait a second -> hope the service is up and running then
            Thread.Sleep(1000);
            return true;
        }

	    /// <summary>
	    /// The _initialized check comes first, so the proxy is never called when it is null or its
	    /// Initialize failed.
	    /// </summary>
	    public bool VerifyAddress()
		{
			return _initialized && _proxy.VerifyAddress();
		}

		public string GetLedmData(string ledmFilePath)
		{
			return _proxy.GetLedmData(ledmFilePath);
		}

	    /// <summary>
	    /// Stops the hosting process first and then shuts down the channel; a faulted channel
	    /// cannot be closed, so it is aborted instead.
	    /// </summary>
	    public void Dispose()
	    {
            // kill the background process ledmIO is hosted in
            if (_process != null)
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                }

                _process.Dispose();
            }

            var channel = _proxy as IContextChannel;
	        try
	        {
	            if (channel != null)
	            {
                    if (channel.State != CommunicationState.Faulted)
                    {
                        channel.Close();
                    }
                    else
                    {
                        channel.Abort();
                    }
	            }
	        }
	        catch (CommunicationException)
	        {
	            if (channel != null) channel.Abort();
	        }
	        catch (TimeoutException)
	        {
	            if (channel != null) channel.Abort();
	        }
	        catch (Exception)
	        {
	            if (channel != null) channel.Abort();
	            // Unexpected exceptions still abort the channel and are then rethrown to the
	            // caller.
	            throw;
	        }
	    }
	}
}
