// Stand-in for the programmer: the FPGA's mailbox, its soft processor running the SWD byte code
// (the byte code's commands are carried out here), and one STM32F0 chip in the socket, reached
// over SWD. The programmer hardware and its chip can't be had here; this is a plain simulation.
using System;
using System.Buffers.Binary;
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
        // Mailbox words, as AlgoSwdDesignStm32F0.MbRegister places them.
        private const uint Status = 0x00, Command = 0x04, DataLength = 0x08, Address = 0x0C, Data = 0x10;
        private const uint ParamA = 0x18, ParamB = 0x1C, ParamC = 0x20, ParamD = 0x24, ParamE = 0x28, ParamF = 0x2C;
        private const uint FlashBase = 0x08000000, OptionBase = 0x1FFFF800, Dhcsr = 0xE000EDF0;
        private const uint Dcrsr = 0xE000EDF4, Dcrdr = 0xE000EDF8;
        private const uint FlashKeyr = 0x40022004, FlashOptKeyr = 0x40022008, FlashSr = 0x4002200C;
        private const uint FlashCr = 0x40022010, FlashObr = 0x4002201C, FlashWrpr = 0x40022020;
        private const uint Key1 = 0x45670123, Key2 = 0xCDEF89AB;
        private const uint CrPg = 0x1, CrMer = 0x4, CrOptPg = 0x10, CrOptEr = 0x20, CrStrt = 0x40;
        private const uint CrLock = 0x80, CrOptWre = 0x200, CrOblLaunch = 0x2000;

        private readonly Dictionary<uint, uint> _mailbox = new Dictionary<uint, uint>();
        // The chip's registers and RAM: every address that is not flash, option bytes or an ID.
        private readonly Dictionary<uint, uint> _memory = new Dictionary<uint, uint>();
        // The core registers, by their DCRSR register number.
        private readonly Dictionary<uint, uint> _core = new Dictionary<uint, uint>();
        private readonly byte[] _flash;
        private readonly byte[] _optionBytes;
        private readonly uint _idCode;
        private readonly uint _flashSizeKb;
        private readonly uint[] _uniqueId;
        private bool _booted;
        private bool _powered;
        private uint _ctrlStat, _select, _csw, _tar, _lastKey, _lastOptionKey;
        // AP reads are posted: a read returns the value (and address) of the read before it.
        private uint _posted, _postedAddress, _readAddress;
        private uint _pendingDma;
        private byte[] _readDma;

        /// <param name="optionBytes">The 16 bytes at 0x1FFFF800; default RDP 0xAA/0x55, every
        /// other byte 0xFF with complement 0x00.</param>
        public VhdlMB3_V03Api(ushort devId, ushort revId, uint flashSizeKb, uint[] uniqueId, byte[] optionBytes = null)
        {
            _idCode = (uint)revId << 16 | devId;
            _flashSizeKb = flashSizeKb;
            _uniqueId = uniqueId;
            _flash = new byte[flashSizeKb * 1024];
            Array.Fill(_flash, (byte)0xFF);
            _optionBytes = optionBytes ?? new byte[] { 0xAA, 0x55, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0 };
        }

        public uint MBReadMemory(uint address, bool debugLog = false)
        {
            return _mailbox.GetValueOrDefault(address);
        }

        /// <summary> The soft processor runs a command as soon as it is written to the command word. </summary>
        public void MBWriteMemory(uint value, uint address)
        {
            _mailbox[address] = value;
            if (address != Command || !_booted || value == 0)
                return;
            if (value == 0x0F)
            {
                _mailbox[Status] = 0x6700AA55; // handshake answer
                return;
            }
            _mailbox[Command] = 0;
            _mailbox[Status] = RunCommand(value);
        }

        /// <summary> Non-empty byte code boots the soft processor, which then shows its start marker. </summary>
        public void LoadByteCode(byte[] byteCode)
        {
            _mailbox.Clear();
            _booted = byteCode != null && byteCode.Length > 0;
            if (_booted)
                _mailbox[Status] = 0x120055AA;
        }

        /// <summary> Feeds the host's data to the verify or write DMA that is waiting for it. </summary>
        public void StartWriteDmaTransfer(byte[] data, int length)
        {
            var command = _pendingDma;
            _pendingDma = 0;
            if (command == 0)
                return;
            for (uint i = 0; i < length; i += 4)
            {
                var address = FlashBase + Mb(Address) + i;
                var expected = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)i));
                if (command == 0x21)
                {
                    Write(address, expected, 1);
                    Write(address + 2, expected, 1);
                }
                var actual = Read(address);
                if (actual != expected)
                {
                    _mailbox[Status] = Mismatch(actual, expected, address);
                    return;
                }
            }
            _mailbox[Status] = 0;
        }

        public void StartReadDmaTransfer(byte[] data, int length)
        {
            if (_readDma != null)
                Array.Copy(_readDma, data, Math.Min(length, _readDma.Length));
        }

        public void PowerOn(VoltageLevels level)
        {
            _powered = true;
            Reset();
        }

        public void PowerOff()
        {
            _powered = false;
            _memory.Clear();
            _core.Clear();
        }

        /// <summary> EX5 is the chip's reset line: low resets it. </summary>
        public override void SetPin(string name, bool level)
        {
            if (name == "EX5" && !level)
                Reset();
        }

        private uint Mb(uint address)
        {
            return _mailbox.GetValueOrDefault(address);
        }

        private uint Mismatch(uint actual, uint expected, uint address)
        {
            _mailbox[ParamC] = actual;
            _mailbox[ParamD] = expected;
            _mailbox[ParamE] = address;
            _mailbox[ParamF] = actual ^ expected;
            return 1;
        }

        private uint RunCommand(uint command)
        {
            _readDma = null;
            if (!_powered && command != 0x0E && command != 0x10)
            {
                _mailbox[Data] = 0; // no chip answers
                return 1;
            }
            uint a = Mb(ParamA), b = Mb(ParamB), c = Mb(ParamC), length = Mb(DataLength), buffer = Mb(Address);
            switch (command)
            {
                case 0x01: // SWD_WRITE
                    Swd(a, b);
                    return 0;
                case 0x02: // SWD_READ
                    _mailbox[Data] = Swd(a, 0);
                    return 0;
                case 0x04: // SWD_WRITE_BLK; the double write sends each word twice, once per half-word
                case 0x0D:
                    for (uint i = 0; i < length; i += 4)
                        for (var n = command == 0x0D ? 2 : 1; n > 0; n--)
                            Swd(a, Mb(buffer + i));
                    return 0;
                case 0x05: // SWD_READ_BLK
                    for (uint i = 0; i < length; i += 4)
                        _mailbox[buffer + i] = Swd(a, 0);
                    return 0;
                case 0x06: // SWD_COMPARE_BLK
                    for (uint i = 0; i < length; i += 4)
                    {
                        var actual = Swd(a, 0);
                        if (actual != Mb(buffer + i))
                            return Mismatch(actual, Mb(buffer + i), _readAddress);
                    }
                    return 0;
                case 0x07: // SWD_WRITE_MEMSET
                    Write(a, b, _csw);
                    return 0;
                case 0x08: // SWD_READ_MEMSET
                    _mailbox[Data] = Read(a);
                    return 0;
                case 0x09: // SWD_COMPARE_MEMSET
                    _mailbox[Data] = Read(a);
                    return (Mb(Data) & c) == (b & c) ? 0u : 1u;
                case 0x0A: // SWD_WRITE_CORE, through DCRDR and DCRSR
                    Write(a + 0xDF8, c, 2);
                    Write(a + 0xDF4, b, 2);
                    return 0;
                case 0x0C: // SWD_COMPARE_CORE: the register is read through DCRSR and DCRDR
                    Write(a + 0xDF4, b & ~0x10000u, 2);
                    _mailbox[Data] = Read(a + 0xDF8);
                    return (Mb(Data) & Mb(ParamD)) == (c & Mb(ParamD)) ? 0u : 1u;
                case 0x0E: // SWD_DELAY
                case 0x10: // SWD_INIT
                    return 0;
                case 0x20: // SWD_Verify_DMA and SWD_Write_DMA: busy until the host feeds the data
                case 0x21:
                    _pendingDma = command;
                    return 3;
                case 0x22: // SWD_Read_DMA
                    _readDma = new byte[length];
                    Array.Copy(_flash, buffer, _readDma, 0, length);
                    return 0;
                default:
                    return 1;
            }
        }

        /// <summary> One SWD transfer, decoded from the request's APnDP, RnW and A[3:2] bits. </summary>
        private uint Swd(uint request, uint data)
        {
            bool ap = (request & 0x2) != 0, read = (request & 0x4) != 0;
            var register = (request >> 1) & 0xC;
            if (!ap)
            {
                switch (register)
                {
                    case 0x0: // IDCODE
                        return read ? 0x0BB11477u : 0;
                    case 0x4: // CTRL/STAT: each power-up request is acknowledged in the bit above it
                        if (!read)
                            _ctrlStat = data;
                        return _ctrlStat | (_ctrlStat & 0x50000000) << 1;
                    case 0x8: // SELECT
                        _select = data;
                        return 0;
                    default: // RDBUFF
                        return _posted;
                }
            }
            register |= _select & 0xF0;
            if (!read)
            {
                if (register == 0x0)
                    _csw = data;
                else if (register == 0x4)
                    _tar = data;
                else if (register == 0xC)
                {
                    Write(_tar, data, _csw);
                    Increment();
                }
                return 0;
            }
            var value = _posted;
            _readAddress = _postedAddress;
            _postedAddress = _tar;
            _posted = register == 0x0 ? _csw : register == 0x4 ? _tar : register == 0xC ? Read(_tar) : 0;
            if (register == 0xC)
                Increment();
            return value;
        }

        private void Increment()
        {
            if ((_csw & 0x30) == 0x10)
                _tar += (_csw & 0x7) == 1 ? 2u : 4u;
        }

        private static bool In(uint address, uint start, int length)
        {
            return address >= start && address < start + length;
        }

        private uint Read(uint address)
        {
            var word = address & ~3u;
            if (In(word, FlashBase, _flash.Length))
                return BinaryPrimitives.ReadUInt32LittleEndian(_flash.AsSpan((int)(word - FlashBase)));
            if (In(word, OptionBase, _optionBytes.Length))
                return BinaryPrimitives.ReadUInt32LittleEndian(_optionBytes.AsSpan((int)(word - OptionBase)));
            switch (word)
            {
                case 0x1FFFF7CC:
                    return _flashSizeKb;
                case 0x1FFFF7AC:
                case 0x1FFFF7B0:
                case 0x1FFFF7B4:
                    return _uniqueId[(word - 0x1FFFF7AC) / 4];
                case 0x40015800: // DBGMCU_IDCODE
                    return _idCode;
                case FlashSr:
                    return 0;
                case Dhcsr: // S_HALT once a halt was requested
                    return (_memory.GetValueOrDefault(word) & 0x2) != 0 ? _memory[word] | 0x20000 : _memory.GetValueOrDefault(word);
                default:
                    return _memory.GetValueOrDefault(word);
            }
        }

        /// <summary> One memory write; a 16-bit access (CSW size 1) takes the half of the data word
        /// that address bit 1 picks. Flash and option bytes take only half-words, with PG or OPTPG set. </summary>
        private void Write(uint address, uint data, uint csw)
        {
            var word = address & ~3u;
            var mask = (csw & 0x7) == 1 ? 0xFFFFu << (int)((address & 2) * 8) : 0xFFFFFFFF;
            data &= mask;
            var cr = _memory.GetValueOrDefault(FlashCr);
            var flash = In(word, FlashBase, _flash.Length);
            if (flash || In(word, OptionBase, _optionBytes.Length))
            {
                if (mask == 0xFFFFFFFF || (cr & (flash ? CrPg : CrOptPg)) == 0)
                    return;
                var target = flash ? _flash : _optionBytes;
                var index = (int)(word - (flash ? FlashBase : OptionBase));
                for (var i = 0; i < 4; i++)
                    if ((mask >> (i * 8) & 0xFF) != 0)
                        target[index + i] = (byte)(data >> (i * 8));
                return;
            }
            data |= _memory.GetValueOrDefault(word) & ~mask;
            switch (word)
            {
                case FlashKeyr:
                    if (_lastKey == Key1 && data == Key2)
                        _memory[FlashCr] = cr & ~CrLock;
                    _lastKey = data;
                    break;
                case FlashOptKeyr:
                    if (_lastOptionKey == Key1 && data == Key2)
                        _memory[FlashCr] = cr | CrOptWre;
                    _lastOptionKey = data;
                    break;
                case FlashCr:
                    // LOCK is set by a write but cleared only by the keys; OPTWRE the other way round.
                    _memory[FlashCr] = data & ~(CrLock | CrOptWre | CrStrt | CrOblLaunch) | (cr | data) & CrLock | cr & data & CrOptWre;
                    if ((data & (CrStrt | CrMer)) == (CrStrt | CrMer))
                        Array.Fill(_flash, (byte)0xFF);
                    if ((data & (CrStrt | CrOptEr)) == (CrStrt | CrOptEr))
                    {
                        if ((_memory.GetValueOrDefault(FlashObr) & 0x2) != 0)
                            Array.Fill(_flash, (byte)0xFF);
                        Array.Fill(_optionBytes, (byte)0xFF);
                    }
                    if ((data & CrOblLaunch) != 0)
                        Reset();
                    break;
                case Dcrsr: // REGWnR set moves DCRDR into the core register, clear moves it back
                    if ((data & 0x10000) != 0)
                        _core[data & 0x1F] = _memory.GetValueOrDefault(Dcrdr);
                    else
                        _memory[Dcrdr] = _core.GetValueOrDefault(data & 0x1F);
                    _memory[word] = data;
                    break;
                default:
                    _memory[word] = data;
                    break;
            }
        }

        /// <summary> A system reset: the flash interface locks and reloads FLASH_OBR and FLASH_WRPR
        /// from the option bytes. </summary>
        private void Reset()
        {
            _memory[FlashCr] = CrLock;
            _memory[FlashObr] = (_optionBytes[0] == 0xAA ? 0u : 0x2u) | (uint)_optionBytes[2] << 8 |
                                (uint)_optionBytes[4] << 16 | (uint)_optionBytes[6] << 24;
            _memory[FlashWrpr] = _optionBytes[8] | (uint)_optionBytes[10] << 8 | (uint)_optionBytes[12] << 16 |
                                 (uint)_optionBytes[14] << 24;
        }
    }
}
