#!/bin/bash
# Stands in for the Usenet provider the program downloads from: Debian's INN (inn2) on
# 127.0.0.1:119, readers log in with AUTHINFO USER/PASS (user "sample", password "sample-pass",
# checked by ckpasswd), nnrpd also serves TLS on 127.0.0.1:563 with a self-signed certificate,
# and the sample groups alt.binaries.sample, alt.binaries.sample.pictures,
# alt.binaries.sample.music and alt.binaries.sample.repair exist. Also installs the tools post-samples.sh and stubs/unrar use.
# Runs as root, needs no stdin and may run again; returns once port 119 answers.
set -e
export DEBIAN_FRONTEND=noninteractive
CONF=/etc/news
GROUPS_="alt.binaries.sample alt.binaries.sample.pictures alt.binaries.sample.music alt.binaries.sample.repair"

PKGS=""
for p in inn2 par2 unrar-free python3 openssl libjpeg-turbo-progs; do
	dpkg-query -W -f='${Status}' $p 2>/dev/null | grep -q "ok installed" || PKGS="$PKGS $p"
done
if [ -n "$PKGS" ]; then
	apt-cache show inn2 >/dev/null 2>&1 || apt-get update -q </dev/null
	# The postinst of inn2 fails until inn.conf has a domain, so it is set and configured again.
	apt-get install -y -q $PKGS </dev/null || true
	grep -q "^domain:" $CONF/inn.conf || sed -i "s/^#domain:.*/domain:                      localdomain/" $CONF/inn.conf
	dpkg --configure -a </dev/null
fi

# set_conf KEY VALUE: sets a key of inn.conf, commented out or not.
set_conf() {
	if grep -q "^#\?$1:" $CONF/inn.conf; then
		sed -i "s|^#\?$1:.*|$1: $2|" $CONF/inn.conf
	else
		echo "$1: $2" >> $CONF/inn.conf
	fi
}
set_conf domain localdomain
set_conf bindaddress 127.0.0.1
set_conf bindaddress6 none
set_conf tlscertfile $CONF/cert.pem
set_conf tlskeyfile $CONF/key.pem

# A connection from a host listed in incoming.conf goes to innd as a feed, not to nnrpd, so
# localhost is taken out of the "ME" peer (nnrpd still posts to innd through its local socket).
sed -i 's/^\(\s*hostname:\s*\)"localhost, 127.0.0.1, ::1"/\1"feeds.invalid"/' $CONF/incoming.conf

cat > $CONF/readers.conf <<'EOT'
# Written by stubs/inn/setup.sh: every reader logs in, users are in passwd.nntp.
auth "sample" {
    hosts: "*"
    auth: "ckpasswd -f /etc/news/passwd.nntp"
}
access "sample" {
    users: "*"
    newsgroups: "*"
    access: RPA
}
EOT
echo "sample:$(openssl passwd -6 sample-pass)" > $CONF/passwd.nntp
chown root:news $CONF/passwd.nntp
chmod 640 $CONF/passwd.nntp

if [ ! -f $CONF/cert.pem ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
		-keyout $CONF/key.pem -out $CONF/cert.pem 2>/dev/null
	chown news:news $CONF/key.pem $CONF/cert.pem
	chmod 600 $CONF/key.pem
fi

# answers PORT: true once the server greets on 127.0.0.1:PORT.
answers() {
	timeout 5 bash -c "exec 3<>/dev/tcp/127.0.0.1/$1 && head -c 3 <&3 | grep -q 20" 2>/dev/null
}

if ! [ -f /run/news/innd.pid ] || ! kill -0 "$(cat /run/news/innd.pid)" 2>/dev/null; then
	/etc/init.d/inn2 start
fi
for i in $(seq 60); do
	answers 119 && break
	sleep 1
done
answers 119 || { echo "INN does not answer on 127.0.0.1:119, see /var/log/news" >&2; exit 1; }

for g in $GROUPS_; do
	grep -q "^$g " /var/lib/news/active || su news -s /bin/sh -c "/usr/lib/news/bin/ctlinnd -s newgroup $g y sample"
done

# nnrpd as a daemon for TLS from the first byte (rc.news starts only innd).
if ! ss -ltn | grep -q "127.0.0.1:563 "; then
	/usr/lib/news/bin/nnrpd -D -S -b 127.0.0.1 -p 563
fi
echo "INN answers on 127.0.0.1:119 (TLS on 563), user sample / sample-pass"
