#!/usr/bin/env python3
"""Stand-in for the coin-market ticker service (GET /v1/ticker/?convert=aud&limit=N) that
clsUpdateMCap calls, which can't be reached here. On each request it reads coins.json beside it
(each coin's USD price and supply, and the AUD rate), works out price_aud, market_cap_aud, the rank
by market cap and last_updated, and returns the first `limit` coins by rank, values as strings.
Usage: python3 stubs/coinmarket.py [port]   (default 8321, on 127.0.0.1)"""
import json, os, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "coins.json")


def tickers(limit):
    with open(DATA) as f:
        data = json.load(f)
    now = int(time.time())
    rows = []
    for coin in data["coins"]:
        price_aud = round(coin["price_usd"] * data["aud_rate"], 8)
        rows.append({"id": coin["id"], "name": coin["name"], "symbol": coin["symbol"],
                     "price_usd": coin["price_usd"], "price_aud": price_aud,
                     "market_cap_aud": round(price_aud * coin["supply"], 2), "available_supply": coin["supply"],
                     "last_updated": now})
    rows.sort(key=lambda r: r["market_cap_aud"], reverse=True)
    for rank, row in enumerate(rows, 1):
        row["rank"] = rank
    return [{k: str(v) for k, v in row.items()} for row in rows[:limit]]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        if url.path.rstrip("/") != "/v1/ticker" or query.get("convert", ["aud"])[0].lower() != "aud":
            self.send_error(404)
            return
        body = json.dumps(tickers(int(query.get("limit", ["100"])[0]))).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8321), Handler).serve_forever()
