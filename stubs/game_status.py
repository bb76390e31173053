#!/usr/bin/env python3
"""Stand-in for the game server's status, for trying the launcher on one machine: it is not a game server.

Answers the launcher's info request (6, 0, 255, 255, "info") on 127.0.0.1:PORT with an XML status
document: the name, client version, uptime since this stand-in started, the players and rates given
on the command line, and the message of the day; then closes the connection, as the launcher expects.
"""
import argparse, socketserver, time
from xml.sax.saxutils import quoteattr, escape

INFO_REQUEST = bytes([6, 0, 255, 255]) + b"info"


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        self.request.settimeout(5)
        request = b""
        while len(request) < len(INFO_REQUEST):
            chunk = self.request.recv(len(INFO_REQUEST) - len(request))
            if not chunk:
                return
            request += chunk
        if request == INFO_REQUEST:
            self.request.sendall(document(self.server.options, self.server.started).encode())


def document(options, started):
    rates = " ".join(f"{name}={quoteattr(value)}" for name, value in
                     zip(("experience", "skill", "loot", "magic", "spawn"), options.rates.split(",")))
    return (
        '<?xml version="1.0"?>\n<tsqp version="1.0">'
        f'<serverinfo server={quoteattr(options.name)} client={quoteattr(options.client)} uptime="{int(time.time() - started)}"/>'
        f'<players online="{options.online}" max="{options.max}" peak="{options.online}"/>'
        f'<map name={quoteattr(options.map)}/><rates {rates}/><motd>{escape(options.motd)}</motd></tsqp>'
    )


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=7171)
    parser.add_argument("--name", default="Zensarel")
    parser.add_argument("--client", default="10.98")
    parser.add_argument("--online", type=int, default=0)
    parser.add_argument("--max", type=int, default=1000)
    parser.add_argument("--map", default="Zensarel")
    parser.add_argument("--rates", default="1x,1x,1x,1x,1x", help="experience,skill,loot,magic,spawn")
    parser.add_argument("--motd", default="Welcome to Zensarel!")
    options = parser.parse_args()
    with socketserver.ThreadingTCPServer(("127.0.0.1", options.port), Handler) as server:
        server.options, server.started = options, time.time()
        print(f"status on 127.0.0.1:{options.port}", flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
