#!/bin/bash
# Starts the proxies of stubs/proxy (dante: SOCKS4/5 on 127.0.0.1:11080, tinyproxy: HTTP CONNECT
# on 127.0.0.1:11888) unless they answer already; installs them when missing.
DIR="$(cd "$(dirname "$0")" && pwd)"
for p in dante-server tinyproxy; do
	dpkg-query -W -f='${Status}' $p 2>/dev/null | grep -q "ok installed" || DEBIAN_FRONTEND=noninteractive apt-get install -y -q $p </dev/null
done
answers() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
answers 11080 || { /usr/sbin/danted -D -f "$DIR/danted.conf"; }
answers 11888 || { /usr/bin/tinyproxy -c "$DIR/tinyproxy.conf"; }
for i in $(seq 50); do answers 11080 && answers 11888 && exit 0; sleep 0.1; done
echo "proxies not answering" >&2; exit 1
