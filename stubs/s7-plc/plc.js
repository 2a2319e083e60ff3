// Stand-in for a Siemens S7 PLC (a device), for DormeLor's Siemens driver and tools.
// The served package node-snap7 (S7Server) answers COTP, setup communication, read/write var
// and the CPU status SZL; this script only gives it memory with known contents.
//   install: cd stubs/s7-plc && npm_config_nodedir=/usr npm install
//   start:   node stubs/s7-plc/plc.js [port]     (default 102, which needs root; address 127.0.0.1,
//            or S7_PLC_HOST / S7_PLC_PORT)
const snap7 = require('node-snap7');

const host = process.env.S7_PLC_HOST || '127.0.0.1';
const port = Number(process.argv[2] || process.env.S7_PLC_PORT || 102);

// DB1 (512 bytes, so long reads span several PDUs):
//   DBX0.0 = 1, DBX0.2 = 1 | DBB1 = 42 | DBW2 = 1234 (WORD) | DBW4 = -1234 (INT)
//   DBD6 = 123456 (DINT)   | DBD10 = 3.5 (REAL)
//   DBB14 STRING[20] = 'Hello S7' | DBB36 WSTRING[10] = 'Ahoj ěšč'
const db1 = Buffer.alloc(512);
db1[0] = 0x05;
db1[1] = 42;
db1.writeUInt16BE(1234, 2);
db1.writeInt16BE(-1234, 4);
db1.writeInt32BE(123456, 6);
db1.writeFloatBE(3.5, 10);
db1[14] = 20; db1[15] = 8; db1.write('Hello S7', 16, 'latin1');
db1.writeUInt16BE(10, 36); db1.writeUInt16BE(8, 38);
Buffer.from('Ahoj ěšč', 'utf16le').swap16().copy(db1, 40);

// M: MB0 = 0x81 (M0.0, M0.7) | MW10 = 500 | MD20 = 1.25 (REAL)
const mk = Buffer.alloc(256);
mk[0] = 0x81;
mk.writeUInt16BE(500, 10);
mk.writeFloatBE(1.25, 20);

// I: IB0 = 0x03 | IW2 = 7      Q: QB0 = 0x10 (Q0.4) | QW2 = 9
const pe = Buffer.alloc(64); pe[0] = 0x03; pe.writeUInt16BE(7, 2);
const pa = Buffer.alloc(64); pa[0] = 0x10; pa.writeUInt16BE(9, 2);

// T0 = 0x0123, C0 = 0x0042 (2 bytes each)
const tm = Buffer.alloc(32); tm.writeUInt16BE(0x0123, 0);
const ct = Buffer.alloc(32); ct.writeUInt16BE(0x0042, 0);

const server = new snap7.S7Server();
server.RegisterArea(server.srvAreaDB, 1, db1);
server.RegisterArea(server.srvAreaMK, mk);
server.RegisterArea(server.srvAreaPE, pe);
server.RegisterArea(server.srvAreaPA, pa);
server.RegisterArea(server.srvAreaTM, tm);
server.RegisterArea(server.srvAreaCT, ct);
server.SetParam(server.LocalPort, port);
server.SetCpuStatus(server.S7CpuStatusRun);

if (!server.StartTo(host)) {
  console.error(`S7 PLC stand-in: cannot listen on ${host}:${port}: ${server.ErrorText(server.LastError())}`);
  process.exit(1);
}
console.log(`S7 PLC stand-in listening on ${host}:${port} (DB1, M, I, Q, T, C; CPU RUN)`);

const stop = () => { server.Stop(); process.exit(0); };
process.on('SIGINT', stop);
process.on('SIGTERM', stop);
setInterval(() => {}, 1 << 30);  // keep the process alive; the server runs on its own threads
