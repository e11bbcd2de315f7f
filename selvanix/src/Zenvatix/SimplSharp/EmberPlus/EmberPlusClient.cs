/*
 * Exposes an Ember+ parameter or matrix to SIMPL# logic through ushort values and callback
 * delegates, using the manager from EmberManager.GetInstance and its S101 socket clients. An
 * instance is bound to one path by SetParameterPath or SetMatrixParameterPath. Outgoing values are
 * converted, by signed wrapping or by linear scaling into the SetRange output bounds, and sent to
 * every connected client under a static lock. Incoming typed values arrive through hndlMessageRx
 * and are converted back before the integer or string delegate is called, and matrix updates are
 * filtered down to the stored switch target. Delegates, SetSignedness and SetRange should be set
 * before the path and value calls, since those calls read them.
 */
using System;
using System.Linq;
using Crestron.SimplSharp.CrestronSockets;

using Crestron.SimplSharp;


namespace Zenvatix.SimplSharp.EmberPlus
{
    public class EmberPlusClient
    {
        static readonly string CLASS_NAME = "EmberPlus/EmberPlusClient";
        /// <summary>
        /// Static, so every client instance in the program serialises its sends across the same
        /// manager and its clients, not just its own.
        /// </summary>
        static CCriticalSection criticalSection = new CCriticalSection();

        /// <summary>
        /// Obtained from EmberManager.GetInstance in the constructor; every send loops over its
        /// Clients.
        /// </summary>
        selvanix.EmberManager _emberManager;
        /// <summary>
        /// Integer path parsed from dotted text such as "1.2.3", or null if parsing failed; every
        /// value send and matrix send uses it.
        /// </summary>
        int[]             _parameterPath;

        #region Constructor

        public EmberPlusClient()
        {
            this._emberManager = selvanix.EmberManager.GetInstance();
        }
        #endregion

        /// <summary>
        /// When true, ushort values 32768..65535 stand for -32768..-1, both outgoing and incoming.
        /// </summary>
        bool  _Signedness = false;
        /// <summary>
        /// Set by SetRange; it switches incoming reals to the scaled conversion in hndlMessageRx.
        /// </summary>
        bool  _ParameterLimited = false;
        int   _signedOffset = 0;

        int _inputUpperBound = 65535;

        /// <summary>
        /// Output bounds for scaling: both stay 0 until SetRange runs, and SetRange keeps lower
        /// &lt;= upper.
        /// </summary>
        int   _outputLowerBound = 0;
        int   _outputUpperBound = 0;
        
        #region Delegates

        public delegate void EmberUpdateIntegerDelegate(ushort value);
        EmberUpdateIntegerDelegate _EmberIntegerUpdate;

        public delegate void EmberUpdateStringDelegate(SimplSharpString value);
        EmberUpdateStringDelegate _EmberStringUpdate;

        public delegate void EmberClientConnectionUpdateDelegate(ushort masterIsConnected, ushort backupIsConnected);
        EmberClientConnectionUpdateDelegate _EmberClientConnectionUpdate;

        public delegate void EmberUpdateConnectionStatesDelegate(ushort source);
        EmberUpdateConnectionStatesDelegate _EmberUpdateConnectionStates;
        #endregion

        #region Public Properties
        public EmberUpdateIntegerDelegate   EmberIntegerUpdate
        {
            get
            {
                return _EmberIntegerUpdate;
            }
            set
            {
                _EmberIntegerUpdate = value;
            }
        }

        public EmberUpdateStringDelegate   EmberStringUpdate
        {
            get
            {
                return _EmberStringUpdate;
            }
            set
            {
                _EmberStringUpdate = value;
            }
        }

        public EmberClientConnectionUpdateDelegate EmberClientConnectionUpdate
        {
            get
            {
                return _EmberClientConnectionUpdate;
            }
            set
            {
                _EmberClientConnectionUpdate = value;
            }
        }

        public EmberUpdateConnectionStatesDelegate EmberUpdateConnectionStates
        {
            get
            {
                return _EmberUpdateConnectionStates;
            }
            set
            {
                _EmberUpdateConnectionStates = value;
            }
        }

        /// <summary>
        /// Returns 1 when the manager reports itself configured, else 0.
        /// </summary>
        public ushort LicenceIsOk { get { return (ushort)((_emberManager.IsConfigured()) ? 1 : 0); } }
        #endregion

        /// <summary>
        /// Forwards the connection settings to the manager and registers this instance's
        /// OnEmberClientConnection as the status callback.
        /// </summary>
        public void Initialise(SimplSharpString masterIpAddress, ushort masterPort, SimplSharpString backupIpAddress, ushort backupPort, SimplSharpString licence, ushort useKeepAlive, ushort keepAliveTimer)
        {
            _emberManager.Initialise(masterIpAddress, masterPort, backupIpAddress, backupPort, licence, useKeepAlive, keepAliveTimer, new selvanix.EmberManager.ConnectionStatusHandler(OnEmberClientConnection));
        }

        /// <summary>
        /// Parses the dotted path, stores it for later sends and subscribes hndlMessageRx for
        /// values arriving on it; exceptions from Subscribe are logged, not thrown.
        /// </summary>
        public void SetParameterPath(SimplSharpString path)
        {
            _parameterPath = ParsePath(path.ToString ());
            try
            {
                if (this._emberManager != null)
				{
                    this._emberManager.Subscribe(_parameterPath, new selvanix.ValueHandler(hndlMessageRx));
                }
            }
            catch (Exception e)
            {
                ErrorLog.Error("{0}: Is the path invalid? {1}, {2}", CLASS_NAME, path.ToString(), e.Message);
            }
        }

        /// <summary>
        /// Any non-zero argument turns signed mode on, which changes how SetIntegerValue,
        /// SetRangedValue, SetIntegerParameterContext and hndlMessageRx read and produce ushort
        /// values.
        /// </summary>
        public void SetSignedness(ushort sign)
        {
            _Signedness = sign > 0;

            _signedOffset = _Signedness ? -0x8000 : 0x0;

            _inputUpperBound = _Signedness ? 32767 : 65535;
        }

        /// <summary>
        /// Orders the output bounds and enables scaling, so (…, …, 100, -100) stores -100..100.
        /// Equal bounds such as 5,5 fall back to 0..65535, which keeps the scale divisor in
        /// hndlMessageRx from being zero.
        /// </summary>
        public void SetRange(int inputLowerBound, int inputUpperBound, int outputLowerBound, int outputUpperBound)
        {
            _outputLowerBound = Math.Min(outputLowerBound, outputUpperBound);
            _outputUpperBound = Math.Max(outputLowerBound, outputUpperBound);

            if (_outputLowerBound == _outputUpperBound)
            {
                _outputLowerBound = 0;
                _outputUpperBound = 65535;
            }

            _ParameterLimited = true;
            
        }

        /// <summary>
        /// Requests a directory for the path passed in; the parsed path stays local and the stored
        /// parameter path is left unchanged. Nothing is sent when there is no manager, when it has
        /// no clients, or when IsTrialValid fails.
        /// </summary>
        public void GetDirectory(SimplSharpString path)
        {


            int[] _parameterPath = ParsePath(path.ToString ());

            if (_emberManager == null)
                return;

            if (_emberManager.Clients.Count == 0)
				return;
            if (!_emberManager.IsTrialValid())
				return;

            SendPath( _parameterPath);

        }
        /// <summary>
        /// Requests the directory of the parent of the stored path, so {1,2,3} gives {1,2}; a
        /// stored path with at least one element is required.
        /// </summary>
        public void GetParameterContainerDirectory()
        {
            int[] containerPath = new int[_parameterPath.Length - 1];
            Array.Copy(_parameterPath,containerPath, containerPath.Length);
            SendPath(containerPath);
        }

        /// <summary>
        /// Sends a get-directory request to each connected client while holding the static lock, so
        /// sends from every instance are serialised; disconnected clients are skipped, not queued.
        /// </summary>
        private void SendPath(int[] path)
        {
            try
            {
                criticalSection.Enter();


                foreach (selvanix.S101SocketClient deviceContext in _emberManager.Clients)
                {
                    if (!deviceContext.IsConnected())
                        continue;
                    deviceContext.SendGetDirectory(path);
                }
            }
            finally
            {
                criticalSection.Leave();
            }
        }

        /// <summary>
        /// Nothing is sent when there is no manager, when it has no clients, or when IsTrialValid
        /// fails.
        /// </summary>
        public void SetIntegerValue(ushort value)
        {
            int valueInt;
           
            if (_emberManager == null)
                return;
            if (_emberManager.Clients.Count == 0)
                return;
            if (!_emberManager.IsTrialValid())
                return;

            // In signed mode the ushort is read as two's complement, so 40000 becomes 40000-65536
            // = -25536, while 32767 stays 32767.
            if (_Signedness)
            {
                valueInt = value <= 32767 ? value : value - 65536;
            }
            else
            {
                valueInt = value;
            }
            try
            {
                criticalSection.Enter();


                foreach (selvanix.S101SocketClient deviceContext in _emberManager.Clients)
                {
                    if (!deviceContext.IsConnected())
                        continue;
                    deviceContext.SendInteger(_parameterPath, valueInt);
                }
            }
            finally
            {
                criticalSection.Leave();
            }
        }

        /// <summary>
        /// Scales a ushort into the SetRange output bounds and sends it as a real; SetRange must
        /// run first, because with both bounds at 0 every value is sent as 0.
        /// </summary>
        public void SetRangedValue(ushort value)
        {
            if (_emberManager == null)
                return;
            if (_emberManager.Clients.Count == 0)
                return;
            if (!_emberManager.IsTrialValid())
                return;

            float dataValue;

            // Signed mode shifts the two's-complement value up by 32768 so that -32768 maps to 0
            // and 32767 maps to 65535: ushort 32768 (-32768) gives 0, ushort 0 gives 32768, and
            // ushort 65535 (-1) gives 32767.
            if (!_Signedness) dataValue = value;
            else if ((int)value <= 32767) dataValue = value + 32768;
            else dataValue = (int)value - 65536 + 32768;

            // This is a linear map of 0..65535 onto the bounds: with -100..100, a dataValue of
            // 32768 gives about 0.0015 and 65535 gives 100.
            float newOutputValue = _outputLowerBound + (dataValue / 65535.0f) * (_outputUpperBound - _outputLowerBound);
            try
            {
                criticalSection.Enter();
            
                foreach (selvanix.S101SocketClient deviceContext in _emberManager.Clients)
                {
                    if (deviceContext.IsConnected())
                    {
                        deviceContext.SendReal(this._parameterPath, newOutputValue);
                    }
                }
            }
            finally
            {
                criticalSection.Leave();
            }
        }

        /// <summary>
        /// Sends the text on the stored path to every connected client under the static lock, after
        /// the same manager checks as the other senders.
        /// </summary>
        public void SetStringValue(SimplSharpString value)
        {
            if (_emberManager == null)
                return;
            if (_emberManager.Clients.Count == 0)
                return;
            if (!_emberManager.IsTrialValid())
                return;
            try
            {
                criticalSection.Enter();
                foreach (selvanix.S101SocketClient deviceContext in _emberManager.Clients)
                {
                    if (deviceContext.IsConnected())
                    {
                        deviceContext.SendString(this._parameterPath, value.ToString());
                    }
                }
            }
            finally
            {
                criticalSection.Leave();
            }
        }

        /// <summary>
        /// Splits on '.' and converts each piece with Convert.ToInt32, so "1.2.3" gives {1,2,3}.
        /// Any non-numeric or empty piece, including an empty input string or "1..2", is logged and
        /// gives null.
        /// </summary>
        int[] ParsePath(string path)
        {
            try
            {
                string[] pathPieces = path.Split('.');
                int[] parameterPath = new int[pathPieces.Length];

                for(int pos =0; pos <pathPieces.Length; pos++)
                        parameterPath[pos] = Convert.ToInt32(pathPieces[pos]);
                return parameterPath;
            }
            catch (Exception e)
            {
                ErrorLog.Error("{0}: Failed to parse the path parameter {1}, {2}", CLASS_NAME, path, e.Message);
                return null;
            }
        }

        /// <summary>
        /// _switchTarget selects which crosspoint entries DispatchConnectionStates reports; it is
        /// set by SetMatrixSourceAndTarget and by ConnectSourceToTarget.
        /// </summary>
        ushort _switchTarget;
        ushort _switchSource;

        /// <summary>
        /// Stores target and source without sending anything; the stored target then filters
        /// incoming crosspoint updates.
        /// </summary>
        public void SetMatrixSourceAndTarget(ushort target, ushort source)
        {
            _switchTarget = target;
            _switchSource = source;

        }

        /// <summary>
        /// A crosspoint update handler is installed only if EmberUpdateConnectionStates is already
        /// set, so that delegate must be assigned before this call. Each client's handler is added
        /// once beside those of the other clients.
        /// </summary>
        public void SetMatrixParameterPath(SimplSharpString path)
        {
            _parameterPath = ParsePath(path.ToString ());
            try
            {
                if (this._emberManager != null)
				{
                    if (_EmberUpdateConnectionStates != null)
                    {
                        // Removing the handler first leaves one handler for this instance however
                        // many times this runs, because delegates with the same target and method
                        // compare equal.
                        this._emberManager.CrosspointsChanged -= new selvanix.EmberManager.CrosspointsHandler(DispatchConnectionStates);
                        this._emberManager.CrosspointsChanged += new selvanix.EmberManager.CrosspointsHandler(DispatchConnectionStates);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Error("{0}: Please check the path - {1}, {2}", CLASS_NAME, path.ToString(), e.Message);
            }
        }

        // Connect matrix
        public void ConnectSourceToTarget(ushort target, ushort source)
        {
            if (this._emberManager == null)
                return;
            if (this._emberManager.Clients.Count == 0)
                return;
            if (!this._emberManager.IsTrialValid())
                return;

            // The inner catch logs send failures while the lock is still held, and the outer
            // finally then releases the lock.
            try
            {
                try
                {
                    criticalSection.Enter();


                    // Storing the target here makes later crosspoint updates report sources for
                    // the target that was connected last.
                    _switchTarget = target;
                    _switchSource = source;


                    foreach (selvanix.S101SocketClient deviceContext in _emberManager.Clients)
                    {
                        if (deviceContext.IsConnected())
                        {
                            deviceContext.SendIntegerValue(this._parameterPath, target, source);
                        }
                    }
                }
                catch (Exception e)
                {
                    ErrorLog.Error("{0}: ConnectSourceToTarget: {1}", CLASS_NAME, e.Message );
                }
            }
            finally
            {
                criticalSection.Leave();
            }
        }

        /// <summary>
        /// Sends a disconnect command for the crosspoint on the stored path; unlike
        /// ConnectSourceToTarget, it leaves the stored target and source unchanged.
        /// </summary>
        public void DisconnectSourceFromTarget(ushort target, ushort source)
        {
            if (this._emberManager == null)
                return;
            if (this._emberManager.Clients.Count == 0)
                return;
            if (!this._emberManager.IsTrialValid())
                return;

            try
            {
                try
                {
                    criticalSection.Enter();
                    foreach (selvanix.S101SocketClient deviceContext in this._emberManager.Clients)
                    {
                        if (deviceContext.IsConnected())
                        {
                            deviceContext.SendIntegerCommand(this._parameterPath, target, source);
                        }
                    }
                }
                catch (Exception e)
                {
                    ErrorLog.Error("{0}: ConnectSourceToTarget: {1}", CLASS_NAME, e.Message);
                }
            }
            finally
            {
                criticalSection.Leave();
            }
        }

        /// <summary>
        /// Subscribed by SetParameterPath for values arriving on the path. Integers and reals go to
        /// EmberIntegerUpdate and strings to EmberStringUpdate. Any other kind of value, or a
        /// missing delegate, drops the value.
        /// </summary>
        void hndlMessageRx(selvanix.TypedValue message)
        {
            if (message is selvanix.IntegerValue)
            {
                EmberUpdateIntegerDelegate hndlInteger = this.EmberIntegerUpdate;
                if (hndlInteger != null)
                {
                    selvanix.IntegerValue integerValue = (message as selvanix.IntegerValue);

                    ushort ret;
                    // Signed mode wraps negatives into the upper half, so -1 gives 65535 and
                    // -32768 gives 32768.
                    if (this._Signedness)
                        ret = (ushort)(integerValue.GetIntegerValue() < 0 ? integerValue.GetIntegerValue() + 0x10000 : integerValue.GetIntegerValue());
                    else
                        ret = (ushort)integerValue.GetIntegerValue();

                    hndlInteger(ret);
                }
            }
            else if (message is selvanix.RealValue)
            {
                EmberUpdateIntegerDelegate hndlInteger = this.EmberIntegerUpdate;
                if (hndlInteger != null)
                {
                    selvanix.RealValue realValue = (message as selvanix.RealValue);

                    if (this._ParameterLimited)
                    {
                        // With bounds 0..100, a real of 50 gives 50*655.35 = 32767.5, which is
                        // delivered as 32767 after truncation in unsigned mode.
                        float inverseRange = 65535.0f / (float)(this._outputUpperBound - this._outputLowerBound);
                        float returnValue = (realValue.GetRealValue() - this._outputLowerBound) * inverseRange;
                        // In signed mode the 32768 shift of SetRangedValue is undone, so the lower
                        // bound gives 32768 (-32768) and the middle of the range 0.
                        ushort returnValueUInt = (ushort)(this._Signedness ? (returnValue >= 32768.0f ? returnValue - 32768.0f : returnValue + 32768.0f) : returnValue);
                        hndlInteger(returnValueUInt);
                    }
                    else
                    {
                        // Without SetRange the real is passed through as a number and truncated;
                        // in signed mode negatives wrap, so -3.0 gives 65533.
                        ushort returnValueInt = (ushort)(this._Signedness ? (realValue.GetRealValue() >= 0.0f ? realValue.GetRealValue() : 65536.0f + realValue.GetRealValue()) : realValue.GetRealValue());
                        hndlInteger(returnValueInt);
                    }
                }
            }
            else if (message is selvanix.StringValue)
            {
                EmberUpdateStringDelegate hndlString = this.EmberStringUpdate;
                if (hndlString != null)
                {
                    selvanix.StringValue stringValue = (message as selvanix.StringValue);
                    hndlString((SimplSharpString)stringValue.GetStringValue());
                }
            }
        }

        /// <summary>
        /// Status callback given to the manager in Initialise; it converts the two flags to 1 or 0
        /// for the connection delegate.
        /// </summary>
        public void OnEmberClientConnection(bool isMasterConnected, bool isRedundancyConnected)
        {
            EmberClientConnectionUpdateDelegate hndlConnection = this.EmberClientConnectionUpdate;
            if (hndlConnection != null)
            {
                hndlConnection(isMasterConnected ? (ushort)1 : (ushort)0, isRedundancyConnected ? (ushort)1 : (ushort)0);

            }
        }
         /// <summary>
         /// Handler for the manager's CrosspointsChanged event. It walks the matrix node's pairs
         /// and keeps those whose target number equals _switchTarget, reporting the source when the
         /// pair's relative OID has exactly one element; entries with zero or several sources are
         /// skipped. Each entry must hold an IntegerValue in First and a RelativeOidValue in
         /// Second, because the results of the as casts are dereferenced directly.
         /// </summary>
         internal void DispatchConnectionStates(selvanix.EmberSequenceNode matrixNode)
        {
            EmberUpdateConnectionStatesDelegate hndlConnectionStates = _EmberUpdateConnectionStates;
            UInt32 source;
            foreach (selvanix.ValuePair con in matrixNode.Entries)
            {
                if ((con.First as selvanix.IntegerValue).GetIntegerValue() != _switchTarget) continue;

                if ((con.Second as selvanix.RelativeOidValue).GetOidValue().Length == 1)
                {
                    source = (UInt32)(con.Second as selvanix.RelativeOidValue).GetOidValue()[0];
                    if (hndlConnectionStates != null)
                    {
                        hndlConnectionStates((ushort)source);
                    }
                }
            }
        }       
        /// <summary>
        /// Maps a 0..65535 value linearly into the output bounds and sends it as an integer, so
        /// with bounds 0..100 the value 65535 gives 100. A negative result such as -50 passes as
        /// ushort 65486, which SetIntegerValue turns back into -50 only in signed mode.
        /// </summary>
        public void SetIntegerParameterContext(ushort value)
        {
            double percent = ((double)this._outputUpperBound - (double)this._outputLowerBound) / 65535.0;
            short targetValue = (short)((percent * value) + this._outputLowerBound);

            this.SetIntegerValue((ushort)targetValue);
        }
    }
}
