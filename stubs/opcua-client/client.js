// OPC UA test client (npm node-opcua) for DormeLor's OPC UA server: the client part of the
// tests, not a stand-in. Security None, anonymous. Prints JSON on stdout.
//   node client.js <endpoint> browse                       Objects → INDUSTRY → variables, values, ServerStatus
//   node client.js <endpoint> read <nodeId>...
//   node client.js <endpoint> write <nodeId> <Double|Int32|Boolean|String...> <value>
//   node client.js <endpoint> subscribe <nodeId> [count]     one JSON line per data change, ends after count (2)
const ua = require("node-opcua");
const [endpoint, action, ...args] = process.argv.slice(2);
const out = (o) => console.log(JSON.stringify(o, (k, v) => (typeof v === "bigint" ? v.toString() : v)));
const val = (dv) => ({ value: dv.value.value,
                       dataType: ua.DataType[dv.value.dataType], status: dv.statusCode.name });

async function browseTree(session, nodeId, path, acc) {
    const r = await session.browse({ nodeId, referenceTypeId: "HierarchicalReferences", includeSubtypes: true,
                                     browseDirection: ua.BrowseDirection.Forward, resultMask: 63 });
    for (const ref of r.references) {
        const name = path + "/" + ref.browseName.name;
        if (ref.nodeClass === ua.NodeClass.Variable) acc.push({ path: name, nodeId: ref.nodeId.toString() });
        else await browseTree(session, ref.nodeId, name, acc);
    }
    return acc;
}

(async () => {
    const client = ua.OPCUAClient.create({ endpointMustExist: false, connectionStrategy: { maxRetry: 0 },
        securityMode: ua.MessageSecurityMode.None, securityPolicy: ua.SecurityPolicy.None });
    await client.connect(endpoint);
    const session = await client.createSession();
    try {
        if (action === "browse") {
            const objects = (await session.browse("ns=0;i=85")).references.map((r) => r.browseName.name);
            const vars = await browseTree(session, "ns=1;s=f:", "/INDUSTRY", []);
            const values = await session.read(vars.map((v) => ({ nodeId: v.nodeId, attributeId: ua.AttributeIds.Value })));
            vars.forEach((v, i) => Object.assign(v, val(values[i])));
            const st = await session.read([{ nodeId: "ns=0;i=2259" }, { nodeId: "ns=0;i=2258" }].map((n) => ({ ...n, attributeId: 13 })));
            out({ objects, tags: vars, serverState: st[0].value.value, currentTime: st[1].value.value });
        } else if (action === "read") {
            out((await session.read(args.map((n) => ({ nodeId: n, attributeId: ua.AttributeIds.Value })))).map(val));
        } else if (action === "write") {
            const [nodeId, type, raw] = args;
            const value = type === "Boolean" ? raw === "true" : type === "String" ? raw : Number(raw);
            const st = await session.write({ nodeId, attributeId: ua.AttributeIds.Value,
                                             value: { value: { dataType: ua.DataType[type], value } } });
            out({ status: st.name });
        } else if (action === "subscribe") {
            const count = Number(args[1] || 2);
            const sub = await session.createSubscription2({ requestedPublishingInterval: 100, requestedMaxKeepAliveCount: 20,
                                                            publishingEnabled: true });
            const item = await sub.monitor({ nodeId: args[0], attributeId: ua.AttributeIds.Value },
                                           { samplingInterval: 100, queueSize: 10 }, ua.TimestampsToReturn.Both);
            let n = 0;
            await new Promise((resolve, reject) => {
                const t = setTimeout(() => reject(new Error("no data change within 20 s")), 20000);
                item.on("changed", (dv) => { out(val(dv)); if (++n >= count) { clearTimeout(t); resolve(); } });
            });
            await sub.terminate();
        } else throw new Error("unknown action " + action);
    } finally {
        await session.close();
        await client.disconnect();
    }
})().catch((e) => { console.error(e.message); process.exit(1); });
