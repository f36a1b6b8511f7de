#!/usr/bin/env python3
"""Writes the game project's list of left-out files from tools/leftout's output (standard input)."""
import re, sys
path = 'SwingUnityPort/SwingUnityPort.csproj'
files = [l.strip() for l in sys.stdin if l.strip()]
items = ''.join('    <Compile Remove="src/%s" />\n' % f for f in files)
s = open(path).read()
s = re.sub(r'(<!-- The files that don\'t compile yet.*?-->\n  <ItemGroup>\n).*?(  </ItemGroup>)',
           lambda m: m.group(1) + items + m.group(2), s, flags=re.S)
open(path, 'w').write(s)
print('%d files left out' % len(files))
