#!/usr/bin/env python3
"""Stand-in for a serial GPS receiver: writes NMEA GGA sentences once a second to a
pseudo-terminal, as a receiver on a serial port would, moving north-east from a start point.
   gps-feeder.py LINK [LAT LON]    e.g. gps-feeder.py /tmp/gps0 55.5 37.25
LINK becomes a symbolic link to the terminal: point the setting BlueToothPort at it. With a
LINK that ends in .nmea the sentences are appended to that file instead (for GPSID_NMEA_SOURCE)."""
import os, sys, time, datetime, tty

def dm(value, width):
    deg = int(abs(value)); minutes = (abs(value) - deg) * 60
    return "%0*d%08.5f" % (width, deg, minutes)

def gga(lat, lon, now):
    body = "GPGGA,%s,%s,%s,%s,%s,1,08,0.9,150.0,M,14.0,M,," % (
        now.strftime("%H%M%S.00"), dm(lat, 2), "N" if lat >= 0 else "S", dm(lon, 3), "E" if lon >= 0 else "W")
    check = 0
    for c in body: check ^= ord(c)
    return "$%s*%02X\r\n" % (body, check)

link = sys.argv[1]
lat = float(sys.argv[2]) if len(sys.argv) > 2 else 55.5
lon = float(sys.argv[3]) if len(sys.argv) > 3 else 37.25
if link.endswith(".nmea"):
    out = open(link, "a")
else:
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link): os.remove(link)
    os.symlink(os.ttyname(slave), link)
    out = os.fdopen(master, "w")
print("GPS feeder writing to", link, flush=True)
while True:
    out.write(gga(lat, lon, datetime.datetime.utcnow())); out.flush()
    lat += 0.00001; lon += 0.00001
    time.sleep(1)
