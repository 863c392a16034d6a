/*
 * Answers autosampler queries for a paper spray setup from plate and barcode strip lists that
 * arrive as VI Extension messages. The constructor subscribes to PaperSprayPlateInfoResponse and
 * broadcasts a request; until a response is handled the lists are empty and HasAutosampler is
 * false. The response handler replaces the lists under _lockRdrWtr, and GetNextAutosamplerVial and
 * ValidateVial read them under the same lock. Vials starting with 'P' are treated as plate strips
 * and the rest as barcode strips, whose format, where it is checked, is prefix:letter plus number.
 * With no elevator module, a sequence is kept to one side, the letter after the colon.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrimerelFisher.UXLibrary.Common.Logging;
using BrimerelFisher.Xcalibur.Service.Contract;
using BrimerelFisher.Xcalibur.Service.Contract.Constants;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;
using BrimerelFisher.Xcalibur.Service.Contract.ViExtDataContracts;
// ReSharper disable PossiblyMistakenUseOfChar

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.VirtualAutosamplerAccessor
{
    public class VirtualPaperSprayAS : IVirtualAutosamplerAccessor
    {
        #region Fields and Constructor

        /// <summary>
        /// Returned by GetInjectionVolumeDefault; the limits below span the whole double range, so
        /// they exclude no finite volume.
        /// </summary>
        private const double DefaultInjVol = -1d;
        private const double DefaultMaxInjVol = double.MaxValue;
        private const double DefaultMinInjVol = double.MinValue;
        /// <summary>
        /// Non-empty vial strings shorter than this are rejected by both GetNextAutosamplerVial and
        /// ValidateVial.
        /// </summary>
        private const int MinVialLength = 5;
        private const char ColonDelimiter = ':';
        /// <summary>
        /// A barcode strip number must lie from 1 to 12; stepping past 12 either ends the sequence
        /// or, with an elevator, moves to the other letter.
        /// </summary>
        private const int MaxStripLimit = 12;

        private readonly ILogger _logger;
        private readonly IMessageHub _msgHub;
        private readonly char[] _colonDelimiter;

        /// <summary>
        /// Maps each plate strip to its barcode strip and each barcode back to its plate, rebuilt
        /// by InitialPlateNameMap from each accepted response.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _plateNameMap = new ConcurrentDictionary<string, string>();
        private readonly InjectionVolLimits _injVolLimits = new InjectionVolLimits(DefaultMinInjVol, DefaultMaxInjVol);
        private readonly object _lockRdrWtr = new object();

        private PaperSprayPlateInfoResponse _paperSprayInfo;
        /// <summary>
        /// Timestamp of the last accepted response; an incoming response stamped earlier than this
        /// is ignored.
        /// </summary>
        private DateTime _paperSprayInfoMsgTime = DateTime.Now;
        private string[] _allPlateStrips;
        /// <summary>
        /// _plateStrips and _barcodeStrips are filled only when the elevator module is present and
        /// the response lists plate strips; otherwise only _allPlateStrips is filled.
        /// </summary>
        private string[] _plateStrips;
        private string[] _barcodeStrips;
        private bool _isElevatorModulePresent;
        private bool _isDisposed;

        public VirtualPaperSprayAS(ILogger logger, IMessageHub msgHub)
        {
            _logger = logger;
            _msgHub = msgHub;
            _colonDelimiter = new[] { ColonDelimiter };

            ClearInternalPaperSprayInfo();// so couldn't become null
            _paperSprayInfo = new PaperSprayPlateInfoResponse();

            //Establish communication with VI Extension
            _msgHub.Subscribe<PaperSprayPlateInfoResponse>(typeof(VirtualPaperSprayAS).FullName, PaperSprayPlateInfoResponseHandler);
            // Every instance subscribes under the class name as its id, so a newer instance's
            // handler replaces an older one's; the response to this request arrives later through
            // that handler.
            _msgHub.RaiseEvent(new PaperSprayPlateInfoRequest(), new List<RecipientType> { RecipientType.All });
        }
        #endregion

        #region public methods

        public VirtualAutosamplerType VirtualType { get; private set; }

        public bool HasAutosampler { get; private set; }

        /// <summary>
        /// Invoked with BeginInvoke at the end of each accepted response, without waiting for it to
        /// finish.
        /// </summary>
        public Action RevalidateVialsRequest { get; set; }

        public double GetInjectionVolumeDefault()
        {
            return DefaultInjVol;
        }

        public bool HasTrayDialog()
        {
            return false;
        }

        public InjectionVolLimits GetInjectionVolumeLimits()
        {
            return _injVolLimits;
        }

        public string GetAutosamplerDefaultTrayName()
        {
            return string.Empty;
        }

        public string[] GetAutosamplerTrayNames()
        {
            return new[] { string.Empty };
        }

        // If there are no more vials returns string.Empty
        // If curVial is null or whitespace returns the first vial
        // Otherwise returns the next order
        public string GetNextAutosamplerVial(string currentVial, string plateName)
        {
            // The strip lists are read under the lock that the response handler holds while it
            // replaces them.
            lock (_lockRdrWtr)
            {
                // A non-empty vial shorter than MinVialLength gives string.Empty; null or
                // whitespace goes on to the first-vial case.
                if (!string.IsNullOrWhiteSpace(currentVial) && currentVial.Length < MinVialLength)
                {
                    _logger?.LogError($"currentVial invalid: {currentVial}");
                    return string.Empty;
                }

                var result = string.Empty;
                var curVial = currentVial?.ToUpper() ?? string.Empty;
                // With no current vial, the elevator's plate list is preferred over the full plate
                // list; if both are empty, the method falls through and returns string.Empty.
                if (string.IsNullOrWhiteSpace(curVial))
                {
                    if (_plateStrips != null && _plateStrips.Length > 0)
                    {
                        return _plateStrips[0];
                    }
                    if (_allPlateStrips != null && _allPlateStrips.Length > 0)
                    {
                        return _allPlateStrips[0];
                    }
                }
                else if (_isElevatorModulePresent && _plateStrips != null && _plateStrips.Length > 0)
                {
                    // With an elevator and its lists, the next vial is the following entry in the
                    // plate or barcode list, chosen by the leading 'P'.
                    result = curVial[0] == 'P' ? FindNextVial(curVial, _plateStrips, _isElevatorModulePresent) : FindNextVial(curVial, _barcodeStrips, _isElevatorModulePresent);
                }
                else
                {
                    // Otherwise, plate vials step through the full plate list, while barcode vials
                    // are computed: for example, 1A:A3 becomes 1A:A4.
                    result = curVial[0] == 'P' ? FindNextVial(curVial, _allPlateStrips, _isElevatorModulePresent) : GetNextBarcodeStrip(curVial, _isElevatorModulePresent);
                }
                return result;
            }
        }

        public TrayValidationResult ValidateVial(string curVial, string trayName, bool isInAcquisition, string curId, ConcurrentDictionary<string, string> usedValidVials)
        {
            // The strip lists are read under the lock that the response handler holds while it
            // replaces them.
            lock (_lockRdrWtr)
            {
                try
                {
                    var curVialUpper = curVial?.ToUpper() ?? string.Empty;

                    // Null, whitespace-only or short vials are rejected here, before
                    // curVialUpper[0] is read below.
                    if ((string.IsNullOrWhiteSpace(curVial)) || (curVial.Length < MinVialLength))
                    {
                        return TrayValidationResult.InvalidOrUsed;
                    }

                    // These checks run only when both an id and a non-empty used map are given;
                    // usedValidVials maps a vial string to the id that holds it.
                    if (!string.IsNullOrWhiteSpace(curId) && ((usedValidVials != null) && (usedValidVials.Count > 0)))
                    {
                        if (usedValidVials.TryGetValue(curVialUpper, out var tmpId))
                        {
                            // A vial already taken is valid only for the id that holds it: held by
                            // id 2, a request from id 2 gives Valid, and one from id 3 gives
                            // InvalidOrUsed.
                            return (tmpId == curId) ? TrayValidationResult.Valid : TrayValidationResult.InvalidOrUsed;
                        }

                        // The plate-barcode map links the two halves of a pair, so a plate whose
                        // barcode another id holds, or the reverse, is refused.
                        if (_plateNameMap.TryGetValue(curVialUpper, out var tmpBarcode) && (!string.IsNullOrWhiteSpace(tmpBarcode)) && (usedValidVials.TryGetValue(tmpBarcode, out tmpId)) && (tmpId != curId))
                        {
                            return TrayValidationResult.InvalidOrUsed;
                        }

                        // Without an elevator, the new vial must share the letter after the colon
                        // with the first key enumerated from the used map.
                        if (!_isElevatorModulePresent && (!IsSameSide(usedValidVials.Keys.ElementAt(0), curVialUpper)))
                        {
                            return TrayValidationResult.InvalidOrUsed;
                        }
                    }

                    bool result;
                    // _plateStrips is non-empty only in elevator mode with listed plate strips, so
                    // this branch checks plain membership in the two received lists.
                    if (_plateStrips.Length > 0)
                    {
                        result = curVialUpper[0] == 'P' ? _plateStrips.Contains(curVialUpper) : _barcodeStrips.Contains(curVialUpper);
                    }
                    else if (_isElevatorModulePresent)
                    {
                        // With an elevator but no plate lists, plate vials must be in the full
                        // list, and barcode vials need only the right format.
                        result = curVialUpper[0] == 'P' ? _allPlateStrips.Contains(curVialUpper) : IsValidBarcodeFormat(curVialUpper);
                    }
                    else
                    {
                        // Without an elevator, plate and barcode vials are also checked against
                        // the vials already used.
                        result = (curVialUpper[0] == 'P') ? PlateValidationNoElevator(curVialUpper, usedValidVials) : BarcodeValidationNoElevator(curVialUpper, usedValidVials, curId);
                    }
                    return result ? TrayValidationResult.Valid : TrayValidationResult.InvalidOrUsed;
                }
                catch(Exception ex)
                {
                    // Any exception, such as a vial with nothing after its colon reaching
                    // IsSameSide, is logged and reported as InvalidOrUsed.
                    _logger?.LogError(ex);
                }
                return TrayValidationResult.InvalidOrUsed;
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Compares the first character after the first colon, so 1A:A3 and 1A:B1 differ; a string
        /// with nothing after a colon throws IndexOutOfRangeException, which the callers catch.
        /// </summary>
        private bool IsSameSide(string curVial, string newVial)
        {
            var bcList1 = curVial.Split(_colonDelimiter, StringSplitOptions.RemoveEmptyEntries);
            var bcList2 = newVial.Split(_colonDelimiter, StringSplitOptions.RemoveEmptyEntries);
            return bcList1[1][0] == bcList2[1][0];
        }

        // If there is no next barcode strip returns string.Empty
        private string GetNextBarcodeStrip(string currentBarcodeStrip, bool isElevatorModulePresent)
        {
            try
            {
                if (IsValidBarcodeFormat(currentBarcodeStrip))
                {
                    var barcode = currentBarcodeStrip.Split(_colonDelimiter, StringSplitOptions.RemoveEmptyEntries);
                    // Needs exactly two non-empty parts around the colon, the second made of the
                    // letter A or B plus at least one more character.
                    if (barcode.Length == 2 && barcode[1].Length > 1 && (barcode[1][0] == 'A' || barcode[1][0] == 'B'))
                    {
                        var bcodeStrip = barcode[1];
                        var strip = bcodeStrip[0];
                        var nextStrip = (strip == 'A') ? 'B' : 'A';
                        // Holds the current number plus one, or -1 when no digits follow the
                        // letter.
                        var curStripNum = GetNextStripNum(bcodeStrip);
                        if (curStripNum <= 0)
                        {
                            return string.Empty;
                        }

                        // For 1A:A12 the next number, 13, exceeds the limit: with an elevator the
                        // sequence continues at 1A:B1, and without one it ends.
                        if (curStripNum <= MaxStripLimit)
                        {
                            return $"{barcode[0]}:{strip}{curStripNum}";
                        }
                        return isElevatorModulePresent ? $"{barcode[0]}:{nextStrip}1" : string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }
            return string.Empty;
        }

        private bool PlateValidationNoElevator(string curPlateStrip, ConcurrentDictionary<string, string> usedValidVials)
        {
            try
            {
                var curPlateNo = curPlateStrip.Split(_colonDelimiter, StringSplitOptions.RemoveEmptyEntries);

                // Any used vial, plate or barcode, whose part after the colon equals this plate's
                // blocks it; a null used map throws here, and the method returns false.
                foreach (var vial in usedValidVials.Keys)
                {
                    var tmpPlateNo = vial.Split(_colonDelimiter, StringSplitOptions.RemoveEmptyEntries);
                    // Within the same paper spray plate, the barcode strips use the same plate number
                    if (string.CompareOrdinal(tmpPlateNo[1], curPlateNo[1]) == 0)
                    {
                        return false;
                    }
                }
                // Otherwise the plate must be one of the received plates.
                return _allPlateStrips.Contains(curPlateStrip);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }
            return false;
        }

        private bool BarcodeValidationNoElevator(string curBarcodeStrip, ConcurrentDictionary<string, string> usedValidVials, string curId)
        {
            try
            {
                if (IsValidBarcodeFormat(curBarcodeStrip))
                {
                    var curBarcodeNoPlate = curBarcodeStrip.Split(_colonDelimiter, StringSplitOptions.RemoveEmptyEntries);

                    // Barcode vials taken together must share the prefix before the colon with the
                    // first used barcode found; with no used barcode, any prefix is allowed.
                    var existingPlateStr = usedValidVials.Keys.FirstOrDefault(k => k[0] != 'P') ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(existingPlateStr))
                    {
                        var existingBarcodeStripNoPlate = existingPlateStr.Split(_colonDelimiter, StringSplitOptions.RemoveEmptyEntries);
                        if (string.CompareOrdinal(curBarcodeNoPlate[0], existingBarcodeStripNoPlate[0]) != 0)
                        {
                            return false;
                        }
                    }

                    // Then any used vial whose part after the colon matches refuses this barcode,
                    // unless curId holds it.
                    foreach (var pair in usedValidVials)
                    {
                        var tmpBarcode = pair.Key.Split(_colonDelimiter, StringSplitOptions.RemoveEmptyEntries);
                        var tmpId = pair.Value;
                        if (string.CompareOrdinal(tmpBarcode[1], curBarcodeNoPlate[1]) == 0 && tmpId != curId)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }
            return false;
        }

        private bool IsValidBarcodeFormat(string currentBarcodeStrip)
        {
            try
            {
                // Accepts strings such as 1A:A3: the character at index 1 and the first character
                // after the colon must be the same letter, A or B, followed by a number from 1 to
                // MaxStripLimit.
                if (currentBarcodeStrip.Contains(ColonDelimiter))
                {
                    var barcodeStripLen = currentBarcodeStrip.Length;
                    var colonPos = currentBarcodeStrip.IndexOf(ColonDelimiter);
                    if (colonPos + 1 < barcodeStripLen)
                    {
                        var stripChar = currentBarcodeStrip[1];
                        var baseStripChar = currentBarcodeStrip[colonPos + 1];
                        // GetNextStripNum adds one, so subtracting it back gives the number
                        // itself, or -2 when there are no digits.
                        var stripNum = GetNextStripNum(currentBarcodeStrip.Substring(colonPos + 1)) - 1;
                        if ((stripNum <= 0) || (stripNum > MaxStripLimit))
                        {
                            return false;
                        }
                        return (char.IsLetter(stripChar)) && (char.IsLetter(baseStripChar)) && (stripChar == baseStripChar) && (stripChar <= 'B');
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }
            return false;
        }

        private void PaperSprayPlateInfoResponseHandler(object obj, DateTime msgDateTime)
        {
            try
            {
                // Objects of any other type, and null, are ignored.
                var psInfo = obj as PaperSprayPlateInfoResponse;

                if (psInfo != null)
                {
                    // Locks for exclusive access between reader and writer
                    lock (_lockRdrWtr)
                    {
                        // If the new message is older than the one of last update or equal to it
                        // the update will not proceed
                        if (_paperSprayInfoMsgTime > msgDateTime || _paperSprayInfo.Equals(psInfo))
                        {
                            // Rejects a message stamped earlier than the stored time, or one whose
                            // content Equals the stored response; an equal timestamp with new
                            // content is accepted.
                            _logger?.LogInformation($@"Event: [Old/Duplicate] PaperSprayPlateInfoResponse received: IsPaperSprayInUse = {psInfo.IsPaperSprayInUse}, " +
                                                    $@"IsElevatorModulePresent = {psInfo.IsElevatorModulePresent}, All Plate Strips# {psInfo.AllPlateStrips.Count}, " +
                                                    $@"Plate Strips# {psInfo.PlateStrips.Count}, Barcode Strips# {psInfo.BarcodeStrips.Count}");
                            return;
                        }

                        _logger?.LogInformation($@"Event: PaperSprayPlateInfoResponse received: IsPaperSprayInUse = {psInfo.IsPaperSprayInUse}, " +
                                                $@"IsElevatorModulePresent = {psInfo.IsElevatorModulePresent}, All Plate Strips# {psInfo.AllPlateStrips.Count}, " +
                                                $@"Plate Strips# {psInfo.PlateStrips.Count}, Barcode Strips# {psInfo.BarcodeStrips.Count}");

                        // Make sure the updating is based on the up-to-date message
                        _paperSprayInfoMsgTime = msgDateTime;
                        // Clearing first resets HasAutosampler and VirtualType, so a response with
                        // IsPaperSprayInUse false leaves the accessor with no autosampler and
                        // empty lists.
                        ClearInternalPaperSprayInfo();

                        // True: VI Extension paper spray is used, set its current status VirtualType to PaperSpray
                        // False: VI Extension paper spray is not used, leave its current status unchanged
                        if (psInfo.IsPaperSprayInUse)
                        {
                            // Null lists in the message are treated as empty.
                            var plateStrips = psInfo.PlateStrips ?? new List<string>();
                            var barcodeStrips = psInfo.BarcodeStrips ?? new List<string>();
                            var allPlateStrips = psInfo.AllPlateStrips ?? new List<string>();

                            // An elevator response with plate strips fills the paired plate and
                            // barcode lists, matched by index; otherwise only the full plate list
                            // is filled, with each plate mapped to no barcode.
                            if (psInfo.IsElevatorModulePresent && (plateStrips.Count > 0))
                            {
                                _plateStrips = plateStrips.Select(w => w.ToUpper()).ToArray();
                                _barcodeStrips = barcodeStrips.Select(w => w.ToUpper()).ToArray();
                                InitialPlateNameMap(_plateStrips, _barcodeStrips);
                            }
                            else
                            {
                                _allPlateStrips = allPlateStrips.Select(w => w.ToUpper()).ToArray();
                                InitialPlateNameMap(_allPlateStrips);
                            }

                            VirtualType = VirtualAutosamplerType.PaperSpray;
                        }

                        _paperSprayInfo = psInfo;
                        _isElevatorModulePresent = psInfo.IsElevatorModulePresent;
                        HasAutosampler = psInfo.IsPaperSprayInUse;
                        RevalidateVialsRequest?.BeginInvoke(null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
                // After a failure the accessor reports no autosampler, though the lists may
                // already have been cleared or partly replaced.
                HasAutosampler = false;
            }
        }

        private void ClearInternalPaperSprayInfo()
        {
            _allPlateStrips = new string[0];
            _plateStrips = new string[0];
            _barcodeStrips = new string[0];
            _plateNameMap.Clear();
            HasAutosampler = false;
            VirtualType = VirtualAutosamplerType.None;
        }

        /// <summary>
        /// Get the numeric values included in the currentStripNum string.
        /// </summary>
        /// <param name="currentStripNum">String to be evaluated - Contains only one set of numeric values</param>
        /// <returns>Current strip number + 1.</returns>
        private int GetNextStripNum(string currentStripNum)
        {
            var strNumeric = new StringBuilder();
            var len = currentStripNum.Length;
            // Index 0, the strip letter, is skipped, and digits are read up to the first
            // non-digit: A12B reads 12 and returns 13, and no digits returns -1.
            for (var i = 1; i < len; i++)
            {
                if (!char.IsDigit(currentStripNum[i]))
                {
                    break;
                }
                strNumeric.Append(currentStripNum[i]);
            }
            var numStr = strNumeric.ToString();
            if (!string.IsNullOrEmpty(numStr))
            {              
                // A digit run too large for Int32 makes ToInt32 throw; both callers catch and log
                // it.
                return System.Convert.ToInt32(numStr) + 1;
            }
            return -1; //No valid value identified.
        }

        // If there is no next vial returns string.Empty
        private string FindNextVial(string currentVial, IReadOnlyList<string> vials, bool isElevatorModulePresent)
        {
            try
            {
                var startPos = 0;
                var count = vials.Count;
                // Linear search for an exact match; startPos ends one past the match, or at count
                // when there is none.
                for (; startPos < count; startPos++)
                {
                    if (vials[startPos] == currentVial)
                    {
                        startPos += 1;
                        break;
                    }
                }
                // The last vial, or one not in the list, gives string.Empty.
                var result = (startPos < count) ? vials[startPos] : string.Empty;
                // Without an elevator, a next entry whose letter after the colon differs ends the
                // sequence with string.Empty.
                return ((isElevatorModulePresent == false) && (string.IsNullOrWhiteSpace(result) == false) && (!IsSameSide(currentVial, result))) ? string.Empty : result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
            }
            return string.Empty;
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                try
                {
                    _isDisposed = true;
                    // Clearing also sets HasAutosampler to false, so a disposed accessor reports
                    // no autosampler.
                    ClearInternalPaperSprayInfo();
                    // The hub is shared with other subscribers, so only this subscription is
                    // removed from it.
                    _msgHub?.Unsubscribe<PaperSprayPlateInfoResponse>(typeof(VirtualPaperSprayAS).FullName);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex);
                }
            }
        }

        private void InitialPlateNameMap(IList<string> plateStrips, IList<string> barcodes = null)
        {
            // Plates and barcodes are paired by index; if barcodes is shorter than plateStrips,
            // the indexer throws and the catch leaves the map empty.
            var plateCount = plateStrips?.Count ?? 0;
            var hasBarcode = (barcodes != null) && barcodes.Count > 0;
            _plateNameMap.Clear();
            try
            {
                for (var i = 0; i < plateCount; i++)
                {
                    var tmpBarcode = hasBarcode ? barcodes[i] : string.Empty;
                    if (plateStrips != null)
			        {
				        // barcodes may not exist
				        if (plateStrips[i] != null)
				        {
					        // TryAdd keeps the first value for a repeated strip, so a duplicate
					        // does not overwrite an earlier pairing.
					        _plateNameMap.TryAdd(plateStrips[i], tmpBarcode);
					        if (!string.IsNullOrWhiteSpace(tmpBarcode))
					        {
				            		_plateNameMap.TryAdd(tmpBarcode, plateStrips[i]);
					        }
				        }
			        }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex);
                _plateNameMap.Clear();
            }
        }

        #endregion
    }
}
