#!/usr/bin/env python3
# Writes the level files Lev1.dat and Lev2.dat (the binary map that Level(LevelInfo) reads)
# from the maps below. Run: python3 MakeLevels.py (in this folder).
import struct

# Map characters and the tile ids they stand for
TILES = {
    '.': 255, '#': 16, 'S': 0, 'E': 1, 'k': 2, 'h': 7, 'p': 10, 'c': 13, 'f': 30,
    'b': 40, '^': 41, 'g': 48, '1': 60, '2': 71, '3': 82, 'L': 95, 'x': 100, '~': 106,
}

LEVELS = {
    # Every tile kind: crystals of 1, 2 and 3 hit points, a special crystal, a power-up, a heart,
    # a key whose lock closes the exit's alcove, a bouncer, spikes and a fire emitter's run.
    # The fish starts above a coin; the other coins lie along the walls it rolls on.
    1: [
        "################",
        "#.....c..c..c..#",
        "#..............#",
        "#.....1..2..3..#",
        "#..h........x..#",
        "#.....p........#",
        "#.S.k......gggg#",
        "#..........L..E#",
        "#.c.b......gggg#",
        "#....f~~~......#",
        "#.....^........#",
        "################",
    ],
    2: [
        "##########",
        "#..c..c..#",
        "#........#",
        "#........#",
        "#.S....E.#",
        "#........#",
        "#....c...#",
        "##########",
    ],
}

for LevelID, Rows in LEVELS.items():
    with open("Lev%d.dat" % LevelID, "wb") as File:
        # One layer, version, width, height, memory needed (ignored); the first row is the top
        File.write(struct.pack("<BBIII", 1, 0, len(Rows[0]), len(Rows), 0))
        for Row in Rows:
            File.write(b"".join(struct.pack("<H", TILES[C]) for C in Row))
