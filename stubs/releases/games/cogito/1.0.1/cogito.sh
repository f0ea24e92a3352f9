#!/bin/sh
# Sample game of the release host's stand-in: keeps a save beside itself and runs for about 30 seconds.
cd "$(dirname "$0")" && mkdir -p saves && date >> saves/played.txt
echo "cogito 1.0.1 running"
sleep 30
