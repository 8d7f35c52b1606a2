// Stand-in for the ProfitPilot web server's start script, which is the product's own Node.js
// app and not in this repository. It listens on 127.0.0.1 at PORT and answers GET /launch and
// GET /license with 200 and a short page, anything else with 404. It checks no licence and
// claims none.
const http = require("http");

const port = Number(process.env.PORT);

http.createServer((request, response) => {
  const path = request.url.split("?")[0];
  if (request.method === "GET" && (path === "/launch" || path === "/license")) {
    response.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
    response.end("<!doctype html><title>ProfitPilot</title><p>ProfitPilot stand-in server: " + path + "</p>\n");
    return;
  }
  response.writeHead(404, { "Content-Type": "text/plain; charset=utf-8" });
  response.end("Not found\n");
}).listen(port, "127.0.0.1", () => {
  console.log("ProfitPilot stand-in server listening on http://127.0.0.1:" + port);
});
