/*
 * Keeps one process-wide manager for up to two S101 socket clients, a master and a backup, and
 * routes what they report. GetInstance creates the single instance under a lock. Initialise runs
 * its body at most once: it creates a client for each valid IP address, wires both to
 * OnConnectionChanged and DispatchMessage, and checks the licence, starting a one-hour trial timer
 * when the check fails. Connection changes update a per-client flag and are passed to
 * StatusChanged as a master and backup pair. Each decoded message raises CrosspointsChanged for a
 * non-empty matrix sequence, then calls every subscribed handler whose path the message contains.
 */
using System;
using Crestron.SimplSharp;
using System.Collections.Generic;
using System.Linq;

namespace selvanix
{

    internal sealed class EmberManager
    {
        private static readonly string logPrefix = "EmberPlus/Core";

        /// <summary>
        /// Set only when Initialise gets a valid master address. OnConnectionChanged compares it by
        /// reference to tell the two connections apart.
        /// </summary>
        public S101SocketClient MasterClient;

        public S101SocketClient BackupClient;

        /// <summary>
        /// Holds only the clients that were created, master first, so it has zero, one or two
        /// entries.
        /// </summary>
        public List<S101SocketClient> Clients = new List<S101SocketClient>();

        /// <summary>
        /// Last state reported for each client; both are passed to StatusChanged together on every
        /// change.
        /// </summary>
        private bool masterConnected;

        private bool backupConnected;

        private static EmberManager instance;

        /// <summary>
        /// instanceLock guards creation of the single instance and initialiseLock guards the
        /// one-time setup, so neither waits on the other.
        /// </summary>
        private static CCriticalSection instanceLock;

        private static CCriticalSection initialiseLock;

        /// <summary>
        /// Static path and handler pairs, one per distinct path, which DispatchMessage reads for
        /// every decoded message.
        /// </summary>
        private static List<HandlerRegistration> registrations;

        public CrosspointsHandler CrosspointsChanged;

        public ConnectionStatusHandler StatusChanged;

        private static bool initialised;

        /// <summary>
        /// Set to true in the constructor and cleared only when the trial timer fires.
        /// </summary>
        private static bool trialActive;

        private static CTimer trialTimer;

        /// <summary>
        /// True when the licence check passed in Initialise.
        /// </summary>
        private bool configured;

        /// <summary>
        /// Runs once, from GetInstance, so the static flags it sets start each process as not
        /// initialised and trial active.
        /// </summary>
        private EmberManager()
        {
            SetInitialised(false);
            SetTrialActive(true);
            masterConnected = false;
            backupConnected = false;
        }

        static EmberManager()
        {
            instance = null;
            instanceLock = new CCriticalSection();
            initialiseLock = new CCriticalSection();
            registrations = new List<HandlerRegistration>();
        }

        private static bool IsInitialised() => initialised;

        private static void SetInitialised(bool value)
        {
            initialised = value;
        }

        private static bool IsTrialActive() => trialActive;

        private static void SetTrialActive(bool value)
        {
            trialActive = value;
        }

        private static void SetTrialTimer(CTimer timer)
        {
            trialTimer = timer;
        }

        public void Subscribe(int[] path, ValueHandler handler)
        {
            // SequenceEqual compares element by element, so two different arrays with the same
            // path count as duplicates. The lock keeps a dispatch from copying the list mid-add.
            lock (registrations)
            if (registrations.Find(
                    delegate (HandlerRegistration registration) { return registration.Path.SequenceEqual(path); }
                    )
                == null)
            {
                // Reached only for a new path; a later handler for a path already held is dropped
                // and the first one stays.
                registrations.Add(
                    new HandlerRegistration
                    {
                        Path = path,
                        Handler = handler
                    }
                    );
            }
        }

        public static EmberManager GetInstance()
        {
            try
            {
                instanceLock.Enter();

                // Created on the first call; later calls, under the same lock, return that object.
                if (instance == null)
                {
                    var manager = new EmberManager();
                    instance = manager;
                }

                var current = instance;

                return current;
            }
            finally
            {
                instanceLock.Leave();
            }
        }

        /// <summary>
        /// Runs its body at most once per process. Later calls are ignored while the initialised
        /// flag is set, even when they pass different addresses or keys. An invalid address leaves
        /// that client null and out of Clients, and the rest still initialises.
        /// </summary>
        public void Initialise(
                     SimplSharpString masterAddress,
                     ushort masterPort,
                     SimplSharpString backupAddress,
                     ushort backupPort,
                     SimplSharpString licenceKey,
                     ushort enableFlag,
                     ushort setting,
                     ConnectionStatusHandler statusHandler
                     )
        {
            try
            {
                initialiseLock.Enter();

                if (!IsInitialised())
                {
                    ErrorLog.Notice("{0}: Initialising EmberPlus Core...", new object[]
                    {
                        logPrefix
                    });

                    StatusChanged = statusHandler;

                    if (this.IsValidIpAddress(masterAddress.ToString()))
                    {
                        // Both clients report through the same two callbacks, so connection
                        // changes and decoded frames from either one reach this object. A nonzero
                        // enableFlag is passed as true.
                        MasterClient = new S101SocketClient(masterAddress.ToString(), masterPort, (enableFlag != 0), setting, new S101SocketClient.ConnectionStateHandler(this.OnConnectionChanged))
                        {
                            FrameReceived = new S101SocketClient.FrameHandler(this.DispatchMessage)
                        };

                        Clients.Add(MasterClient);
                    }
                    else
                    {
                        ErrorLog.Error("{0}: Error Initialising master manager...", logPrefix);
                    }

                    if (this.IsValidIpAddress(backupAddress.ToString()))
                    {
                        BackupClient = new S101SocketClient(backupAddress.ToString(), backupPort, (enableFlag != 0), setting, new S101SocketClient.ConnectionStateHandler(this.OnConnectionChanged))
                        {
                            FrameReceived = new S101SocketClient.FrameHandler(this.DispatchMessage)
                        };

                        Clients.Add(BackupClient);
                    }
                    else
                    {
                        ErrorLog.Error("{0}: Error Initialising backup manager...", logPrefix);
                    }

                    // A failed check leaves the clients in place and marks the manager
                    // unconfigured. It also starts a timer due in 3,600,000 ms, one hour, whose
                    // callback clears the trial flag.
                    if (!LicenceValidator.VerifyLicence("EmberPlus", "<licence-secret>", licenceKey.ToString()))
                    {
                        ErrorLog.Warn("{0}: Falling back to trial mode", logPrefix);
                        SetTrialTimer(new CTimer(new CTimerCallbackFunction(this.OnTrialExpired), 3600000L));
                        SetConfigured(false);
                    }
                    else
                    {
                        SetConfigured(true);
                    }

                    SetInitialised(true);
                }
            }
            finally
            {
                initialiseLock.Leave();
            }
        }

        /// <summary>
        /// Clears the trial flag and drops the timer reference, so IsTrialValid returns false from
        /// then on.
        /// </summary>
        private void OnTrialExpired(object state)
        {
            ErrorLog.Warn("{0}: Trial mode has expired.", new object[]
            {
                logPrefix
            });

            SetTrialActive(false);
            SetTrialTimer(null);
        }

        private void OnConnectionChanged(bool connected, S101SocketClient client)
        {
            // Copied to a local so the null check and the call use the same delegate.
            ConnectionStatusHandler handler = this.StatusChanged;

            // Clients are told apart by reference; a client that is neither master nor backup
            // changes nothing and raises nothing. Both branches pass the handler both flags, so it
            // sees the combined state.
            if (client == MasterClient)
            {
                this.masterConnected = connected;

                if (handler != null)
                {
                    handler(this.masterConnected, this.backupConnected);
                    return;
                }
            }
            else if (client == BackupClient)
            {
                this.backupConnected = connected;

                if (handler != null)
                {
                    handler(this.masterConnected, this.backupConnected);
                }
            }
        }

        private bool IsValidIpAddress(string address)
        {
            // Exactly four dot-separated parts are required before parsing, so addresses with
            // fewer parts, or without dots, are rejected even where Parse might accept them.
            if ((address.Split(new char[]
            {
            '.'
            })).Length != 4)
            {
                ErrorLog.Notice("{0}: Invalid Ip Address {1} ", new object[]
                {
                    logPrefix,
                    address
                });
                return false;
            }
            try
            {
                // A parse that throws is caught and treated as invalid; both kinds of failure log
                // the address.
                if (IPAddress.Parse(address) != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            ErrorLog.Notice("{0}: Invalid Ip Address {1} ", new object[]
            {
                logPrefix,
                address
            });
            return false;
        }

        public bool IsConfigured()
        {
            return this.configured;
        }

        private void SetConfigured(bool value)
        {
            this.configured = value;
        }

        public bool IsTrialValid()
        {
            // Reports the trial flag alone, which stays true during the trial hour and also when
            // no trial timer was started.
            return IsTrialActive();
        }

        public void DispatchMessage(EmberEncoder message)
        {
            RootCollection rootCollection = null;
            QualifiedMatrixElement request = null;
            TypedValue value = null;
            if (message.GetRootElement() != null)
            {
                rootCollection = message.GetRootElement();
                // The root's parameter is cast straight to QualifiedMatrixElement, so a parameter
                // of another type throws here before any subscription is served.
                if (rootCollection.Root.GetParameter() != null)
                {
                    request = (QualifiedMatrixElement)rootCollection.Root.GetParameter();
                    // Crosspoints are reported only for a non-empty sequence; a missing or empty
                    // one raises nothing.
                    if (request.GetSequenceNode() != null && request.GetSequenceNode().Entries != null && request.GetSequenceNode().Entries.Count > 0)
                    {
                        CrosspointsHandler handler = this.CrosspointsChanged;
                        if (handler != null)
                        {
                            handler(request.GetSequenceNode());
                        }
                    }
                }
            }
            // A copy, taken under the lock, since Subscribe may add to the list from another
            // thread meanwhile.
            HandlerRegistration[] current;
            lock (registrations)
                current = registrations.ToArray();
            foreach (HandlerRegistration registration in current)
            {
                // Each registration is looked up on its own, and a path that this message does not
                // contain is skipped.
                if ((value = message.FindNodeByPath(registration.Path)) != null)
                {
                    registration.Handler(value);
                }
            }
        }

        public delegate void CrosspointsHandler(EmberSequenceNode sequence);

        public delegate void ConnectionStatusHandler(bool masterConnected, bool backupConnected);
    }
}
