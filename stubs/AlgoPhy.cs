// Stand-in for the programmer's FPGA API: the mailbox of the soft processor that runs the SWD byte
// code. The programmer hardware and its chip can't be had here.
using System.Collections.Generic;
using AlgoFoundation;

namespace AlgoPhy
{
    public abstract class VhdlMB3Api
    {
        public abstract void SetPin(string name, bool level);
    }

    public class VhdlMB3_V03Api : VhdlMB3Api
    {
        private readonly Dictionary<uint, uint> _mailbox = new Dictionary<uint, uint>();
        private readonly Dictionary<string, bool> _pins = new Dictionary<string, bool>();
        private byte[] _byteCode;

        public uint MBReadMemory(uint address, bool debugLog = false)
        {
            return _mailbox.GetValueOrDefault(address);
        }

        public void MBWriteMemory(uint value, uint address)
        {
            _mailbox[address] = value;
        }

        public void LoadByteCode(byte[] byteCode)
        {
            _byteCode = byteCode;
        }

        public void StartReadDmaTransfer(byte[] data, int length)
        {
        }

        public void PowerOn(VoltageLevels level)
        {
        }

        public void PowerOff()
        {
        }

        public override void SetPin(string name, bool level)
        {
            _pins[name] = level;
        }
    }
}
