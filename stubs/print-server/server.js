// Stand-in for the print server, which can't be had here: it answers the shop's registration
// the way the program expects, 200 for a shop code it knows and 404 for any other.
// Usage: node server.js [port] [shop code ...]
const http = require("http");
const { Server } = require("socket.io");

const port = Number(process.argv[2]) || 3000;
const shops = new Set(process.argv.slice(3));
const httpServer = http.createServer();
const io = new Server(httpServer);

io.on("connection", (socket) => {
  socket.on("register", (shopCode, ack) => {
    const status = shops.has(shopCode) ? 200 : 404;
    // A known shop's socket joins the shop's room, where its print jobs would be sent.
    if (status === 200) socket.join(shopCode);
    console.log("register " + shopCode + " " + status);
    if (typeof ack === "function") ack(status);
  });
});
httpServer.listen(port, () => console.log("print server stand-in listening on " + port));
