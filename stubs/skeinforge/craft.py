# Stand-in for the Skeinforge slicer's craft.py (a Python 2.7 program), which can't be had. Runs
# under Python 2.7 and 3: "craft.py <model.stl>" reads the extrusion profile selected in
# <USERPROFILE>/.skeinforge/profiles/extrusion.csv (layer height from carve.csv, raft layers and
# flow multipliers from raft.csv, feed and flow rates from speed.csv), reads the STL (ASCII or
# binary) and writes <model>_export.gcode: header lines, the raft layers (when the profile has
# any) and (<raftLayerEnd>), then one layer a layer height, each a ring around the bounding box of
# the model's section at that height. Part layers sit above the 1.0 mm raft interface height.
from __future__ import print_function
import math
import os
import struct
import sys

RAFT_INTERFACE_Z = 1.0
RAFT_MARGIN = 3.0


def local_path(path):
    return path.replace('\\', '/') if os.sep == '/' else path


def read_csv(path):
    settings = {}
    with open(path) as csv_file:
        for line in csv_file:
            fields = line.rstrip('\r\n').split('\t')
            if len(fields) > 1:
                settings[fields[0]] = fields[1]
    return settings


def read_profile():
    home = os.environ.get('USERPROFILE') or os.path.expanduser('~')
    profiles = os.path.join(local_path(home), '.skeinforge', 'profiles')
    name = read_csv(os.path.join(profiles, 'extrusion.csv'))['Profile Selection:'].strip()
    profile = {}
    for csv_name in ('carve.csv', 'raft.csv', 'speed.csv'):
        profile.update(read_csv(os.path.join(profiles, 'extrusion', name, csv_name)))
    return profile


def read_stl(path):
    with open(path, 'rb') as stl_file:
        data = stl_file.read()
    if len(data) >= 84 and len(data) == 84 + 50 * struct.unpack('<I', data[80:84])[0]:
        facets = []
        for offset in range(84, len(data), 50):
            values = struct.unpack('<12f', data[offset:offset + 48])
            facets.append((values[3:6], values[6:9], values[9:12]))
        return facets
    words = data.decode('ascii', 'replace').split()
    points = [tuple(float(value) for value in words[i + 1:i + 4]) for i, word in enumerate(words) if word == 'vertex']
    return [points[i:i + 3] for i in range(0, len(points) - 2, 3)]


def section_box(facets, z):
    """Bounding box (x0, y0, x1, y1) of the points where the facets' edges cross height z."""
    xs, ys = [], []
    for facet in facets:
        for a, b in ((facet[0], facet[1]), (facet[1], facet[2]), (facet[2], facet[0])):
            if a[2] != b[2] and min(a[2], b[2]) <= z <= max(a[2], b[2]):
                t = (z - a[2]) / (b[2] - a[2])
                xs.append(a[0] + t * (b[0] - a[0]))
                ys.append(a[1] + t * (b[1] - a[1]))
    if not xs:
        return None
    return min(xs), min(ys), max(xs), max(ys)


def ring(lines, box, z, feed, flow):
    """Writes one ring around the box and returns its path length."""
    x0, y0, x1, y1 = box
    corners = [(x0, y0), (x1, y0), (x1, y1), (x0, y1), (x0, y0)]
    move = 'G1 X%.3f Y%.3f Z%.3f F%.1f'
    lines.append('(<nestedRing>)')
    lines.append(move % (x0, y0, z, feed))
    lines.append('M108 S%.1f' % flow)
    lines.append('M101')
    for x, y in corners[1:]:
        lines.append(move % (x, y, z, feed))
    lines.append('M103')
    lines.append('(</nestedRing>)')
    return 2.0 * ((x1 - x0) + (y1 - y0))


def craft(stl_path):
    stl_path = local_path(stl_path)
    export_path = os.path.splitext(stl_path)[0] + '_export.gcode'
    print('File ' + stl_path + ' is being chain exported.')
    profile = read_profile()
    layer_height = float(profile['Layer Height (mm):'])
    feed = float(profile['Feed Rate (mm/s):']) * 60.0
    flow = float(profile['Flow Rate Setting (float):'])
    base_layers = int(profile['Base Layers (integer):'])
    raft_layers = base_layers + int(profile['Interface Layers (integer):'])

    facets = read_stl(stl_path)
    zs = [point[2] for facet in facets for point in facet]
    xs = [point[0] for facet in facets for point in facet]
    ys = [point[1] for facet in facets for point in facet]
    bottom, top = min(zs), max(zs)
    layer_count = max(1, int(math.ceil((top - bottom) / layer_height - 1e-6)))
    raft_top_layer = int(RAFT_INTERFACE_Z / layer_height + 1e-6)

    sections = []
    for layer in range(1, layer_count + 1):
        sections.append(section_box(facets, min(bottom + (layer - 0.5) * layer_height, top)))
        print('Slice layer count %d...' % layer)
    print('Carve procedure done.')
    for layer in range(1, layer_count + 1):
        print('Preface layer count %d of %d...' % (layer, layer_count))
    print('Preface procedure done.')
    for layer in range(1, layer_count + 1):
        print('Inset layer count %d...' % layer)
    print('Inset procedure done.')
    for layer in range(1, layer_count + 1):
        print('Fill layer count %d of %d...' % (layer, layer_count))
    print('Fill procedure done.')
    print('Speed procedure done.')

    lines = ['(<extrusion>)', '(<layerHeight> %.3f </layerHeight>)' % layer_height, 'G21', 'G90', 'M103',
             '(</extruderInitialization>)']
    length = 0.0
    raft_box = (min(xs) - RAFT_MARGIN, min(ys) - RAFT_MARGIN, max(xs) + RAFT_MARGIN, max(ys) + RAFT_MARGIN)
    for layer in range(1, raft_layers + 1):
        z = raft_top_layer * layer_height * layer / raft_layers
        multiplier = profile['Base Flow Rate Multiplier (ratio):' if layer <= base_layers else 'Interface Flow Rate Multiplier (ratio):']
        lines.append('(<layer> %.3f )' % z)
        length += ring(lines, raft_box, z, feed, flow * float(multiplier))
        lines.append('(</layer>)')
        print('Raft layer count %d...' % layer)
    if raft_layers > 0:
        lines.append('(<raftLayerEnd>)')
    for layer, box in enumerate(sections, raft_top_layer + 1):
        z = layer * layer_height
        lines.append('(<layer> %.3f )' % z)
        if box is not None:
            length += ring(lines, box, z, feed, flow)
        lines.append('(</layer>)')
    lines.append('(</extrusion>)')
    with open(export_path, 'w') as gcode_file:
        gcode_file.write('\n'.join(lines) + '\n')
    print('Raft procedure done.')

    seconds = int(length / (feed / 60.0))
    hours = '%d hours ' % (seconds // 3600) if seconds >= 3600 else ''
    print('Build time is %s%d minutes %d seconds.' % (hours, seconds // 60 % 60, seconds % 60))
    print('The exported file is saved as ' + export_path)


if __name__ == '__main__':
    if len(sys.argv) < 2:
        print('Usage: craft.py <model.stl>')
        sys.exit(1)
    craft(sys.argv[1])
