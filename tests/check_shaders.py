#!/usr/bin/env python3
# Links every shader programme CMGraphicsEngine.cs compiles, assembled as the engine does
# (constants file pasted before each stage), in both modes, with glslangValidator.
import os, re, subprocess, sys, tempfile
root = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "003_AlreDor", "src", "CMGraphics")
src = open(os.path.join(root, "CMGraphicsEngine.cs")).read()
body = src[src.index("protected void CompileShaderProgrammes()"):src.index("protected void CompileShaderProgramme(")]
ext = [".vert", ".tesc", ".tese", ".geom", ".frag"]
progs, mode, var, depth, ifdepth = [], "DC", {}, 0, None
for line in body.splitlines():
    if ifdepth is not None and depth == ifdepth and not re.match(r"\s*(\}|else|$)", line): ifdepth = None
    m = re.search(r"void Compile(\w+)\(", line)
    if m: mode = "D" if "Default" in m.group(1) else "C" if "Compatib" in m.group(1) else "DC"
    m = re.search(r"if \(gl\.ContextVersion == GLContextVersion\.(\w)", line)
    if m: ifmode, ifdepth = m.group(1), depth
    if "else" in line and ifdepth is not None: ifmode = "DC".replace(ifmode, "")
    m = re.search(r'string (\w+) = gl\.ContextVersion == GLContextVersion\.Default \? "(.+?)" : "(.+?)"', line)
    if m: var[m.group(1)] = {"D": m.group(2), "C": m.group(3)}
    m = re.search(r'CompileShaderProgramme\((.*)\);', line)
    n = re.search(r'CompileShaderProgramWithVaryings\("(\w+)", (\w+)\)', line)
    here = ifmode if ifdepth is not None and depth > ifdepth else mode
    if m:
        args = [a.strip() for a in m.group(1).split(",")]
        progs += [(md, args[5].strip('"'), [var[a][md] if a in var else a.strip('"') if a != "null" else None for a in args[:5]], [])
                  for md in here]
    if n:
        vs = re.search(n.group(2) + r" = \{(.*?)\};", body, re.S).group(1)
        progs += [(md, n.group(1), [n.group(1) + ".vert"] + [None] * 4, re.findall(r'"(tf\w+)"', vs)) for md in here]
    depth += line.count("{") - line.count("}")
fails = 0 if progs else 1
with tempfile.TemporaryDirectory() as tmp:
    for md, name, stages, tf in progs:
        consts = open(os.path.join(root, "Shaders", "_constants410.glsl" if md == "D" else "_constants320.glsl")).read()
        files = []
        for i, f in enumerate(stages):
            if f is None: continue
            text = open(os.path.join(root, "Shaders", f)).read()
            files.append(os.path.join(tmp, f"{name}.{i}{ext[i]}"))
            open(files[-1], "w").write(consts + text)
            if tf and not all(re.search(r"\bout\s+\w+\s+" + v + r"\b", text) for v in tf):
                print(f"{md} {name}: missing feedback output among {tf}"); fails += 1
        r = subprocess.run(["glslangValidator", "-l"] + files, capture_output=True, text=True)
        if r.returncode != 0:
            fails += 1
            print(f"{md} {name}: " + "\n".join(l for l in r.stdout.splitlines() if "ERROR" in l))
print(f"{len(progs)} programmes, {fails} failed")
sys.exit(1 if fails else 0)
