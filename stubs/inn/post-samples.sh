#!/bin/bash
# Stands in for the uploads a Usenet provider carries: posts yEnc-encoded binaries to the local
# INN that setup.sh starts (127.0.0.1:119, user sample / sample-pass), as uploaders post them:
# subjects like `"name.ext" yEnc (1/3)`, files bigger than one part split into parts with
# =ybegin part= / =ypart / =yend pcrc32= crc32=.
#   post-samples.sh                          makes the sample files in $SAMPLE_DIR and posts them
#                                            once (each group is skipped while it has articles)
#   post-samples.sh --file PATH --group NAME posts one file of your own
# Samples: a plain binary file, a RAR archive in stored volumes (RAR 3.x format, written here as
# no rar packer is in Debian main) with a PAR2 set made by par2, an .nfo text (all to
# alt.binaries.sample), a PNG and a JPEG image (alt.binaries.sample.pictures) and an MP3 of
# silence (alt.binaries.sample.music); the RAR/PAR2 set again without its last volume
# (alt.binaries.sample.repair), which only a PAR2 repair completes.
set -e
SAMPLE_DIR=${SAMPLE_DIR:-/var/tmp/nntp-samples}
POST_PY='
import os, socket, sys, time, zlib
LINE, PART = 128, 2000 * 128

def yenc(data):
	# Escapes NUL, LF, CR and "=", and TAB, SPACE and "." where they would start or end a line.
	out, line = [], bytearray()
	for i, c in enumerate(data):
		c = (c + 42) & 0xff
		if c in (0, 10, 13, 61) or (c in (9, 32) and (not line or len(line) >= LINE - 1 or i == len(data) - 1)) or (c == 46 and not line):
			line += bytes((61, (c + 64) & 0xff))
		else:
			line.append(c)
		if len(line) >= LINE:
			out.append(bytes(line)); line = bytearray()
	if line:
		out.append(bytes(line))
	return out

class Nntp:
	def __init__(self):
		self.s = socket.create_connection(("127.0.0.1", 119))
		self.f = self.s.makefile("rwb")
		self.reply("200")
		self.cmd("AUTHINFO USER sample", "381")
		self.cmd("AUTHINFO PASS sample-pass", "281")
	def reply(self, code):
		l = self.f.readline().decode("latin-1").strip()
		if not l.startswith(code):
			sys.exit("NNTP: expected %s, got: %s" % (code, l))
		return l
	def cmd(self, c, code):
		self.f.write(c.encode() + b"\r\n"); self.f.flush()
		return self.reply(code)
	def post(self, group, subject, body):
		self.cmd("POST", "340")
		head = "From: Sample Poster <sample@sample.invalid>\r\nNewsgroups: %s\r\nSubject: %s\r\n\r\n" % (group, subject)
		self.f.write(head.encode())
		for l in body:
			# Dot-stuffing of NNTP.
			self.f.write((b"." if l.startswith(b".") else b"") + l + b"\r\n")
		self.f.write(b".\r\n"); self.f.flush()
		self.reply("240")

def post_file(nntp, path, group, prefix=""):
	data = open(path, "rb").read()
	name = os.path.basename(path)
	total = max(1, (len(data) + PART - 1) // PART)
	for p in range(total):
		chunk = data[p * PART:(p + 1) * PART]
		if total == 1:
			body = [b"=ybegin line=%d size=%d name=%s" % (LINE, len(data), name.encode())]
			body += yenc(chunk)
			body.append(b"=yend size=%d crc32=%08x" % (len(data), zlib.crc32(data)))
		else:
			body = [b"=ybegin part=%d total=%d line=%d size=%d name=%s" % (p + 1, total, LINE, len(data), name.encode()),
				b"=ypart begin=%d end=%d" % (p * PART + 1, p * PART + len(chunk))]
			body += yenc(chunk)
			body.append(b"=yend size=%d part=%d pcrc32=%08x crc32=%08x" % (len(chunk), p + 1, zlib.crc32(chunk), zlib.crc32(data)))
		nntp.post(group, "%s\"%s\" yEnc (%d/%d)" % (prefix, name, p + 1, total), body)
	print("posted %s to %s in %d part(s)" % (name, group, total))

nntp = Nntp()
if sys.argv[1] == "--count":
	print(nntp.cmd("GROUP " + sys.argv[2], "211").split()[1])
	sys.exit(0)
group, files = sys.argv[1], sys.argv[2:]
# Files of a set (more than one given) get the usual "base [i/n] - " prefix.
base = os.path.basename(files[0]).split(".")[0]
for i, f in enumerate(files):
	post_file(nntp, f, group, "%s [%d/%d] - " % (base, i + 1, len(files)) if len(files) > 1 else "")
nntp.cmd("QUIT", "205")
'

# Writes RAR 3.x volumes with the stored method: BASE.part1.rar ... of VOLSIZE data bytes each.
RAR_PY='
import sys, os, struct, zlib, time
def block(htype, flags, body):
	h = struct.pack("<BHH", htype, flags, 7 + len(body)) + body
	return struct.pack("<H", zlib.crc32(h) & 0xffff) + h
def dostime(t):
	t = time.localtime(t)
	return (t.tm_year - 1980) << 25 | t.tm_mon << 21 | t.tm_mday << 16 | t.tm_hour << 11 | t.tm_min << 5 | t.tm_sec // 2
base, volsize, files = sys.argv[1], int(sys.argv[2]), sys.argv[3:]
vols, room = [[]], volsize
for f in files:
	data, off = open(f, "rb").read(), 0
	while True:
		n = min(len(data) - off, room)
		vols[-1].append((f, data, off, n)); off += n; room -= n
		if off >= len(data): break
		vols.append([]); room = volsize
for i, vol in enumerate(vols):
	# Main header: volume, new (partN) numbering, first volume.
	out = b"Rar!\x1a\x07\x00" + block(0x73, 0x0111 if i == 0 else 0x0011, bytes(6))
	for f, data, off, n in vol:
		# Long block, split before / after.
		flags = 0x8000 | (0x01 if off > 0 else 0) | (0x02 if off + n < len(data) else 0)
		# A part that goes on in the next volume carries the CRC of its own bytes, the last one that of the whole file.
		crc = zlib.crc32(data[off:off + n]) if flags & 0x02 else zlib.crc32(data)
		name = os.path.basename(f).encode()
		# Packed and unpacked size, host MS-DOS, CRC, DOS time, version 2.9, method stored, name length, attribute archive.
		body = struct.pack("<IIBIIBBHI", n, len(data), 0, crc, dostime(os.path.getmtime(f)), 29, 0x30, len(name), 0x20) + name
		out += block(0x74, flags, body) + data[off:off + n]
	# End of archive, "next volume" on all but the last.
	out += block(0x7b, 0x01 if i < len(vols) - 1 else 0, b"")
	open("%s.part%d.rar" % (base, i + 1), "wb").write(out)
'

if [ "$1" = "--file" ]; then
	[ "$3" = "--group" ] && [ -n "$4" ] || { echo "usage: $0 [--file PATH --group NAME]" >&2; exit 2; }
	python3 -c "$POST_PY" "$4" "$2"
	exit 0
fi

# The groups without articles yet; post GROUP FILE... posts only to those.
EMPTY=""
for g in alt.binaries.sample alt.binaries.sample.pictures alt.binaries.sample.music alt.binaries.sample.repair; do
	[ "$(python3 -c "$POST_PY" --count $g)" = "0" ] && EMPTY="$EMPTY $g "
done
if [ -z "$EMPTY" ]; then
	echo "the sample groups have articles already, nothing posted"
	exit 0
fi
post() {
	case "$EMPTY" in *" $1 "*) python3 -c "$POST_PY" "$@";; *) echo "$1 has articles already, $2 not posted";; esac
}

mkdir -p "$SAMPLE_DIR"
cd "$SAMPLE_DIR"
rm -rf ./*
python3 - <<'EOT'
import random, struct, zlib
r = random.Random(4711)
open("sample-data.bin", "wb").write(bytes(r.getrandbits(8) for _ in range(600000)))
open("sample-video.avi", "wb").write(bytes(r.getrandbits(8) for _ in range(700000)))
open("sample-archive.txt", "w").write("Text file inside the sample RAR archive.\n")
open("sample-archive.nfo", "w").write("Sample release\r\n==============\r\n\r\nPosted by post-samples.sh to test a newsreader.\r\n")
# PNG: 64x64 RGB gradient.
def chunk(t, d):
	return struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
rows = b"".join(b"\0" + bytes(v for x in range(64) for v in (x * 4, y * 4, 128)) for y in range(64))
open("sample-picture.png", "wb").write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 64, 64, 8, 2, 0, 0, 0))
	+ chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))
open("sample-photo.ppm", "wb").write(b"P6 64 64 255\n" + bytes(v for y in range(64) for x in range(64) for v in (255 - x * 4, y * 4, x * 2)))
# MP3: 200 frames of silence, MPEG-1 layer III, 128 kbit/s, 44.1 kHz, 417 bytes per frame.
open("sample-music.mp3", "wb").write((b"\xff\xfb\x90\x64" + bytes(413)) * 200)
EOT
cjpeg -quality 85 sample-photo.ppm > sample-photo.jpg
rm sample-photo.ppm
python3 -c "$RAR_PY" sample-archive 300000 sample-video.avi sample-archive.txt
# Enough recovery data to repair one missing article (256000 bytes).
par2 create -q -s16000 -r40 -n2 sample-archive.par2 sample-archive.part*.rar >/dev/null
# unrar-free reads the volumes joined into one file.
mkdir check
cat sample-archive.part*.rar > check/joined.rar
unrar-free x check/joined.rar check/ >/dev/null
cmp check/sample-video.avi sample-video.avi && cmp check/sample-archive.txt sample-archive.txt
rm -r check

post alt.binaries.sample sample-data.bin
post alt.binaries.sample sample-archive.nfo sample-archive.par2 sample-archive.part*.rar sample-archive.vol*.par2
post alt.binaries.sample.pictures sample-picture.png
post alt.binaries.sample.pictures sample-photo.jpg
post alt.binaries.sample.music sample-music.mp3
# part3.rar (100166 bytes, 7 blocks) left out: the 18 recovery blocks don't cover part2.rar (19 blocks).
post alt.binaries.sample.repair sample-archive.nfo sample-archive.par2 sample-archive.part[12].rar sample-archive.vol*.par2
