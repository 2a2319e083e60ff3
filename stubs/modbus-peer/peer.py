#!/usr/bin/python3
# Stand-in for a Modbus device (slave): Debian's python3-pymodbus server with known register
# contents. Run with /usr/bin/python3.  Usage: peer.py PORT  (Modbus TCP on 127.0.0.1:PORT)
#                                             peer.py rtu|ascii DEVICE  (serial, 9600 8N1 / 7E1)
# Coils 0..: 1 0 1; discrete inputs 0..: 0 1; input registers 0..: -5, 1234.
# Holding registers (zero-based): 0-1 Float32 1.5 ABCD, 2-3 CDAB, 4-5 BADC, 6-7 DCBA,
# 8-9 Int32 -100000, 10-11 UInt32 3000000000, 12-15 Float64 -2.25, 16-18 "HELLO", 20.. zeros.
import sys
from pymodbus.datastore import ModbusSequentialDataBlock as Block, ModbusSlaveContext, ModbusServerContext

hr = [0x3FC0, 0x0000, 0x0000, 0x3FC0, 0xC03F, 0x0000, 0x0000, 0xC03F,
      0xFFFE, 0x7960, 0xB2D0, 0x5E00, 0xC002, 0x0000, 0x0000, 0x0000,
      0x4845, 0x4C4C, 0x4F00] + [0] * 40
store = ModbusSlaveContext(co=Block(0, [1, 0, 1] + [0] * 13), di=Block(0, [0, 1] + [0] * 14),
                           ir=Block(0, [0xFFFB, 1234] + [0] * 8), hr=Block(0, hr), zero_mode=True)
context = ModbusServerContext(slaves=store, single=True)
if sys.argv[1] in ("rtu", "ascii"):
    from pymodbus.server import StartSerialServer
    from pymodbus.transaction import ModbusRtuFramer, ModbusAsciiFramer
    ascii_ = sys.argv[1] == "ascii"
    StartSerialServer(context=context, port=sys.argv[2], framer=ModbusAsciiFramer if ascii_ else ModbusRtuFramer,
                      baudrate=9600, bytesize=7 if ascii_ else 8, parity="E" if ascii_ else "N", stopbits=1)
else:
    from pymodbus.server import StartTcpServer
    StartTcpServer(context=context, address=("127.0.0.1", int(sys.argv[1])))
