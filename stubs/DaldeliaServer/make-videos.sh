#!/bin/bash
# Makes the sample videos of the DaldeliaServer stand-in's catalogue (data/store.xml holds their hashes as
# JaltaNo computes them): repeated text lines, over 5 MB of non-zero bytes each. Usage: make-videos.sh <folder>
set -eu
dir="${1:-.}"
mkdir -p "$dir"
video() { yes "Daldelia sample video $1" | head -c "$2" > "$dir/$1" || true; }
video The.Big.Movie.2009.DVDRip.avi 5300000
video Another.Film.2011.avi 5400000
video Show.Name.S01E02.HDTV.avi 5500000
video Show.Name.S01E03.HDTV.avi 5600000
