#!/usr/bin/env python3
"""Crystal Skies placeholder content writer.

Writes every placeholder asset the game loads (ContentManager root "Content") as .xnb files
that MonoGame.Framework.DesktopGL 3.8.3 reads: flat-colour textures and cube maps, box models,
hand-written GLSL effects (MGFX v10, OpenGL), silent sounds, the LevelMusic song and the
particle settings. Python 3 standard library only; the output is the same on every run.

Run from anywhere:   python3 src/Content/MakePlaceholders.py

Not made here:
  * Fonts/*.xnb - built from Fonts/*.spritefont with the NuGet tool dotnet-mgcb 3.8.3:
      dotnet tool install --tool-path /tmp/mgcb dotnet-mgcb --version 3.8.3
      cd src/Content && /tmp/mgcb/mgcb /platform:DesktopGL /outputDir:. /intermediateDir:/tmp/mgcb-obj \
          /importer:FontDescriptionImporter /processor:FontDescriptionProcessor \
          /processorParam:TextureFormat=Color /build:Fonts/CounterFont.spritefont \
          /build:Fonts/StoryFont.spritefont /build:Fonts/PressButtonFont.spritefont \
          /build:Fonts/CreditsTitleFont.spritefont
    (all four in one call: mgcb deletes the outputs of earlier calls that share an intermediateDir)
  * Music/LevelMusic.ogg - committed; only if it is missing is it made again with
      sox -n -r 44100 -c 2 Music/LevelMusic.ogg trim 0.0 1.0
"""
import math
import os
import struct
import subprocess

ROOT = os.path.dirname(os.path.abspath(__file__))
R = "Microsoft.Xna.Framework.Content."


# ---------------------------------------------------------------- XNB basics
def u7(n):  # 7-bit encoded int
    out = b""
    while n >= 0x80:
        out += bytes([(n & 0x7F) | 0x80])
        n >>= 7
    return out + bytes([n])


def s(text):  # .NET BinaryWriter string
    b = text.encode("utf-8")
    return u7(len(b)) + b


def i32(*v): return struct.pack("<%di" % len(v), *v)
def f32(*v): return struct.pack("<%df" % len(v), *v)


def write_xnb(name, readers, body, shared=0):
    """body = the primary object's payload (after its reader index) and any shared resources."""
    data = u7(len(readers)) + b"".join(s(R + r) + i32(0) for r in readers)
    data += u7(shared) + u7(1) + body
    blob = b"XNBd" + bytes([5, 0]) + i32(10 + len(data)) + data
    path = os.path.join(ROOT, name + ".xnb")
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(blob)


# ---------------------------------------------------------------- textures
def premul(rgba):
    r, g, b, a = rgba
    return bytes([r * a // 255, g * a // 255, b * a // 255, a])  # XNA-style premultiplied alpha


def texture(name, w, h, rgba, border=None):
    """Flat colour; with border, rgba is a 1-pixel frame and the inside is transparent."""
    px = premul(rgba)
    if border:
        edge, clear = px * w, px + bytes(4) * (w - 2) + px
        pixels = edge + clear * (h - 2) + edge
    else:
        pixels = px * (w * h)
    write_xnb(name, ["Texture2DReader"], i32(0, w, h, 1, len(pixels)) + pixels)


def cube(name, rgb, size=4):
    face = premul(rgb + (255,)) * (size * size)
    write_xnb(name, ["TextureCubeReader"], i32(0, size, 1) + (i32(len(face)) + face) * 6)


# ---------------------------------------------------------------- models
def box(hx, hy, hz, inward=False):
    """24 vertices (Position, Normal, TexCoord0 = 32 bytes) and 36 16-bit indices.
    XNA culls counter-clockwise faces, so outward faces wind clockwise seen from outside."""
    verts, idx = b"", []
    for axis in range(3):
        for sign in (1, -1):
            n = [0, 0, 0]
            n[axis] = sign
            u, v = [a for a in range(3) if a != axis]
            base = len(verts) // 32
            for cu, cv in ((-1, -1), (1, -1), (1, 1), (-1, 1)):
                p = [0, 0, 0]
                p[axis], p[u], p[v] = sign, cu, cv
                pos = (p[0] * hx, p[1] * hy, p[2] * hz)
                nrm = [-c for c in n] if inward else n
                verts += f32(*pos, *nrm, (cu + 1) / 2, (1 - cv) / 2)
            # the corners run counter-clockwise about e_u x e_v = hand * e_axis
            hand = 1 if (u, v, axis) in ((0, 1, 2), (1, 2, 0), (2, 0, 1)) else -1
            quad = [0, 1, 2, 0, 2, 3]
            if (hand * sign > 0) != inward:  # counter-clockwise seen from the viewer's side: reverse
                quad = [0, 2, 1, 0, 3, 2]
            idx += [base + q for q in quad]
    return verts, struct.pack("<%dH" % len(idx), *idx)


def model(name, meshes):
    """meshes: list of (mesh name, (hx, hy, hz), texture path or "" , inward)."""
    readers = ["ModelReader", "StringReader", "VertexBufferReader", "VertexDeclarationReader",
               "IndexBufferReader", "BasicEffectReader"]
    ident = f32(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1)
    nb = len(meshes) + 1  # bone 0 = root, bone i+1 = mesh i
    body = struct.pack("<I", nb)
    body += u7(2) + s("Root") + ident
    for m in meshes:
        body += u7(2) + s(m[0]) + ident
    body += bytes([0]) + struct.pack("<I", nb - 1) + bytes(range(2, nb + 1))  # root: no parent
    for _ in meshes:
        body += bytes([1]) + struct.pack("<I", 0)  # parent = root, no children
    body += i32(len(meshes))
    shared = b""
    for i, (mname, (hx, hy, hz), tex, inward) in enumerate(meshes):
        verts, inds = box(hx, hy, hz, inward)
        body += u7(2) + s(mname) + bytes([i + 2]) + f32(0, 0, 0, math.sqrt(hx * hx + hy * hy + hz * hz))
        body += u7(0) + i32(1)  # tag null, one part
        body += i32(0, 24, 0, 12) + u7(0) + u7(3 * i + 1) + u7(3 * i + 2) + u7(3 * i + 3)
        decl = i32(32, 3, 0, 2, 0, 0, 12, 2, 3, 0, 24, 1, 2, 0)  # Position, Normal, TexCoord0
        shared += u7(3) + decl + struct.pack("<I", 24) + verts
        shared += u7(5) + b"\x01" + i32(len(inds)) + inds
        shared += u7(6) + s(tex) + f32(1, 1, 1, 0, 0, 0, 0, 0, 0, 16, 1) + b"\x00"
    body += bytes([1]) + u7(0)  # root bone, tag null
    write_xnb(name, readers, body + shared, shared=3 * len(meshes))


# ---------------------------------------------------------------- effects (MGFX v10, GLSL 1.10)
FIXUP = """  gl_Position.y = gl_Position.y * posFixup.y;
  gl_Position.xy += posFixup.zw * gl_Position.ww;
  gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}
"""
CLS = {"float": (0, 1, 1), "float3": (1, 1, 3), "float4": (1, 1, 4), "float4x4": (2, 4, 4)}
TEX = {"texture2D": 7, "textureCube": 9}
USAGE = {"POSITION": 0, "COLOR": 1, "TEXCOORD": 2, "NORMAL": 3}


def effect(name, key, params, cbuffers, shaders, techniques):
    """params: [(name, type)]; cbuffers: [(glsl name, [(param, byte offset)])];
    shaders: [(is_vs, glsl, [(sampler name, cube?, slot, param)], [cbuffer indices], [(attr, "USAGEn")])];
    techniques: [(name, vs index, ps index or -1)] with one pass "P0" each."""
    pidx = {p: i for i, (p, _) in enumerate(params)}
    out = i32(len(cbuffers))
    for cname, members in cbuffers:
        size = max(o + (64 if dict(params)[p] == "float4x4" else 16) for p, o in members)
        out += s(cname) + struct.pack("<h", size) + i32(len(members))
        out += b"".join(i32(pidx[p]) + struct.pack("<H", o) for p, o in members)
    out += i32(len(shaders))
    for is_vs, glsl, samplers, cbs, attrs in shaders:
        code = glsl.encode("ascii")
        out += bytes([is_vs]) + i32(len(code)) + code + bytes([len(samplers)])
        for sname, is_cube, slot, p in samplers:
            out += bytes([is_cube, slot, slot, 0]) + s(sname) + bytes([pidx[p]])
        out += bytes([len(cbs)] + cbs) + bytes([len(attrs)])
        for aname, sem in attrs:
            out += s(aname) + bytes([USAGE[sem[:-1]], int(sem[-1])]) + struct.pack("<h", 0)
    out += i32(len(params))
    for p, t in params:
        if t in TEX:
            out += bytes([3, TEX[t]]) + s(p) + s("") + i32(0) + bytes([0, 0]) + i32(0, 0)
        else:
            c, rows, cols = CLS[t]
            out += bytes([c, 3]) + s(p) + s("") + i32(0) + bytes([rows, cols]) + i32(0, 0)
            out += f32(*([0.0] * (rows * cols)))
    out += i32(len(techniques))
    for tname, vs, ps in techniques:
        out += s(tname) + i32(0, 1) + s("P0") + i32(0, vs, ps) + bytes([0, 0, 0])
    mgfx = b"MGFX" + bytes([10, 0]) + i32(key) + out + b"MGFX"
    write_xnb(name, ["EffectReader"], i32(len(mgfx)) + mgfx)


def mat(cb, slot):  # a float4x4 stored at vec4 slot `slot` of uniform array `cb`
    return "mat4(%s[%d], %s[%d], %s[%d], %s[%d])" % (cb, slot, cb, slot + 1, cb, slot + 2, cb, slot + 3)


TILE_VS_HEAD = """uniform vec4 tile_vs[12];
uniform vec4 posFixup;
attribute vec4 a_pos;
attribute vec4 a_uv;
varying vec4 v_uv;
varying vec4 v_col;
"""
TILE_VS_PLACE = """  vec4 p = vec4(a_pos.xyz, 1.0) * %s;
  p.xyz *= SCALE;
  float c = cos(INST.z);
  float s = sin(INST.z);
  p.xy = vec2(p.x * c - p.y * s, p.x * s + p.y * c) + INST.xy;
  gl_Position = p * %s * %s;
  v_uv = a_uv;
""" % (mat("tile_vs", 0), mat("tile_vs", 4), mat("tile_vs", 8))


def tile_vs(extra_attrs, scale, colour):
    return (TILE_VS_HEAD + extra_attrs + "void main()\n{\n"
            + TILE_VS_PLACE.replace("SCALE", scale).replace("INST", "a_inst")
            + "  v_col = " + colour + ";\n" + FIXUP)


def tile_effect():
    params = [("World", "float4x4"), ("View", "float4x4"), ("Projection", "float4x4"),
              ("CameraPosition", "float3"), ("DirectionalLightDirection", "float3"),
              ("DiffuseColor", "float4"), ("SpecularColor", "float4"), ("FadeColor", "float4"),
              ("DiffuseMap", "texture2D"), ("RefractionNoiseMap", "texture2D"), ("NoiseMap", "texture2D"),
              ("ReflectionMap", "textureCube"), ("RefractionMap", "textureCube")]
    cbs = [("tile_vs", [("World", 0), ("View", 64), ("Projection", 128)]),
           ("tile_ps", [("DiffuseColor", 0), ("FadeColor", 16)])]
    base_attrs = [("a_pos", "POSITION0"), ("a_uv", "TEXCOORD0")]
    vs_simple = tile_vs("attribute vec4 a_inst;\n", "a_inst.w", "vec4(1.0)")
    vs_gem = tile_vs("attribute vec4 a_inst;\nattribute vec4 a_col;\n", "1.0", "vec4(a_col.rgb, 1.0)")
    vs_boom = tile_vs("attribute vec4 a_inst;\nattribute vec4 a_col;\nattribute float a_time;\n",
                      "(1.0 - clamp(a_time, 0.0, 1.0))", "vec4(a_col.rgb, 1.0 - clamp(a_time, 0.0, 1.0))")
    vs_player = (TILE_VS_HEAD + "void main()\n{\n  gl_Position = vec4(a_pos.xyz, 1.0) * %s * %s * %s;\n"
                 "  v_uv = a_uv;\n  v_col = vec4(1.0);\n" % (mat("tile_vs", 0), mat("tile_vs", 4), mat("tile_vs", 8))
                 + FIXUP)
    ps_head = "uniform vec4 tile_ps[2];\nuniform sampler2D DiffuseMapSampler;\nvarying vec4 v_uv;\nvarying vec4 v_col;\n"
    ps = lambda body: ps_head + "void main()\n{\n" + body + "}\n"
    diffuse = [("DiffuseMapSampler", 0, 0, "DiffuseMap")]
    shaders = [
        (1, vs_simple, [], [0], base_attrs + [("a_inst", "TEXCOORD1")]),
        (1, vs_gem, [], [0], base_attrs + [("a_inst", "TEXCOORD1"), ("a_col", "COLOR0")]),
        (1, vs_boom, [], [0], base_attrs + [("a_inst", "TEXCOORD1"), ("a_col", "COLOR0"), ("a_time", "COLOR1")]),
        (1, vs_player, [], [0], base_attrs),
        (0, ps("  gl_FragColor = tile_ps[0];\n"), [], [1], []),
        (0, ps("  gl_FragColor = tile_ps[0] * texture2D(DiffuseMapSampler, v_uv.xy);\n"), diffuse, [1], []),
        (0, ps("  gl_FragColor = tile_ps[0] * v_col;\n"), [], [1], []),
        (0, ps("  vec4 c = tile_ps[0] * texture2D(DiffuseMapSampler, v_uv.xy);\n"
               "  gl_FragColor = vec4(mix(c.rgb, tile_ps[1].rgb, tile_ps[1].a), c.a);\n"), diffuse, [1], []),
    ]
    techniques = [("Simple", 0, 4), ("Textured", 0, 5), ("Gem", 1, 6), ("SolidGem", 1, 6),
                  ("ExplodingCrystal", 2, 6), ("Player", 3, 7)]
    effect("Effects/Tile", 0x43530001, params, cbs, shaders, techniques)


def skybox_effect():
    params = [("World", "float4x4"), ("View", "float4x4"), ("Projection", "float4x4"),
              ("CameraPosition", "float3"), ("SkyBoxTexture", "textureCube"), ("TintColor", "float3")]
    cbs = [("sky_vs", [("World", 0), ("View", 64), ("Projection", 128), ("CameraPosition", 192)]),
           ("sky_ps", [("TintColor", 0)])]
    vs = ("uniform vec4 sky_vs[13];\nuniform vec4 posFixup;\nattribute vec4 a_pos;\nvarying vec3 v_dir;\n"
          "void main()\n{\n  vec4 w = vec4(a_pos.xyz, 1.0) * %s;\n  v_dir = w.xyz - sky_vs[12].xyz;\n"
          "  gl_Position = w * %s * %s;\n" % (mat("sky_vs", 0), mat("sky_vs", 4), mat("sky_vs", 8)) + FIXUP)
    ps = ("uniform vec4 sky_ps[1];\nuniform samplerCube SkySampler;\nvarying vec3 v_dir;\n"
          "void main()\n{\n  gl_FragColor = vec4(textureCube(SkySampler, v_dir).rgb * sky_ps[0].rgb, 1.0);\n}\n")
    shaders = [(1, vs, [], [0], [("a_pos", "POSITION0")]),
               (0, ps, [("SkySampler", 1, 0, "SkyBoxTexture")], [1], [])]
    effect("Effects/Skybox", 0x43530002, params, cbs, shaders, [("Skybox", 0, 1)])


def water_effect():
    # Pixel shader only: SpriteBatch supplies its own vertex shader (vFrontColor, vTexCoord0).
    ps = ("uniform vec4 water_ps[1];\nuniform sampler2D WaterSampler;\n"
          "varying vec4 vFrontColor;\nvarying vec4 vTexCoord0;\n"
          "void main()\n{\n  vec2 uv = vTexCoord0.xy;\n"
          "  uv.x += sin(uv.y * 20.0 + water_ps[0].x * 6.2831853) * 0.005;\n"
          "  gl_FragColor = texture2D(WaterSampler, uv) * vFrontColor;\n}\n")
    params = [("Time", "float"), ("SpriteTexture", "texture2D")]
    shaders = [(0, ps, [("WaterSampler", 0, 0, "SpriteTexture")], [0], [])]
    effect("Effects/WaterDistortion", 0x43530003, params, [("water_ps", [("Time", 0)])], shaders,
           [("WaterDistortion", -1, 0)])


def particle_effect():
    params = [("View", "float4x4"), ("Projection", "float4x4"), ("Texture", "texture2D")]
    vs = ("uniform vec4 part_vs[8];\nuniform vec4 posFixup;\n"
          "attribute vec4 a_pos;\nattribute vec4 a_corner;\nattribute float a_size;\nattribute vec4 a_col;\n"
          "varying vec2 v_uv;\nvarying vec4 v_col;\n"
          "void main()\n{\n  vec4 v = vec4(a_pos.xyz, 1.0) * %s;\n  v.xy += a_corner.xy * a_size;\n"
          "  gl_Position = v * %s;\n  v_uv = a_corner.xy * 0.5 + 0.5;\n  v_col = a_col;\n"
          % (mat("part_vs", 0), mat("part_vs", 4)) + FIXUP)
    ps = ("uniform sampler2D ParticleSampler;\nvarying vec2 v_uv;\nvarying vec4 v_col;\n"
          "void main()\n{\n  gl_FragColor = texture2D(ParticleSampler, v_uv) * v_col;\n}\n")
    shaders = [(1, vs, [], [0], [("a_pos", "POSITION0"), ("a_corner", "TEXCOORD0"), ("a_size", "TEXCOORD1"),
                                 ("a_col", "COLOR0")]),
               (0, ps, [("ParticleSampler", 0, 0, "Texture")], [], [])]
    effect("Effects/Particle", 0x43530004, params, [("part_vs", [("View", 0), ("Projection", 64)])], shaders,
           [("Particles", 0, 1)])


# ---------------------------------------------------------------- sound
def sound(name, seconds, rate=22050):
    pcm = bytes(int(rate * seconds) * 2)  # mono 16-bit silence
    fmt = struct.pack("<HHIIHHH", 1, 1, rate, rate * 2, 2, 16, 0)
    write_xnb(name, ["SoundEffectReader"], i32(len(fmt)) + fmt + i32(len(pcm)) + pcm
              + i32(0, 0, int(seconds * 1000)))


def song(name, ms):
    ogg = os.path.join(ROOT, name + ".ogg")
    if not os.path.exists(ogg):
        subprocess.check_call(["sox", "-n", "-r", "44100", "-c", "2", ogg, "trim", "0.0", str(ms / 1000)])
    write_xnb(name, ["SongReader", "Int32Reader"], s(os.path.basename(ogg)) + u7(2) + i32(ms))


# ---------------------------------------------------------------- particle settings
def particles(name, maxp, duration, sens, minv, maxv, gravity, endv, cmin, cmax, s0, s1, e0, e1):
    readers = ["ReflectiveReader`1[[Particles3D.ParticleSettings, CrystalSkies]]", "StringReader",
               "Int32Reader", "SingleReader", "Vector3Reader", "ColorReader"]
    body = u7(2) + s("Images/Particle") + i32(maxp) + f32(duration, sens, minv, maxv, *gravity, endv)
    body += bytes(cmin) + bytes(cmax) + f32(s0, s1, e0, e1)
    write_xnb("ParticleSystems/" + name, readers, body)


# ---------------------------------------------------------------- the asset list
def main():
    # HUD, menu and screen images: (name, width, height, RGBA)
    for n, w, h, c in [
            ("Title", 600, 160, (170, 210, 255, 255)), ("Fish", 300, 300, (255, 150, 40, 255)),
            ("Logo", 200, 80, (240, 230, 140, 255)), ("fishstory", 380, 380, (200, 180, 120, 255)),
            ("end_graphic", 606, 720, (30, 60, 120, 255)),
            ("EmptyKey", 24, 24, (70, 70, 70, 255)), ("FullRedKey", 24, 24, (220, 40, 40, 255)),
            ("FullGreenKey", 24, 24, (40, 200, 60, 255)), ("FullBlueKey", 24, 24, (50, 90, 230, 255)),
            ("FullYellowKey", 24, 24, (240, 220, 40, 255)), ("FullHeart", 24, 24, (230, 50, 60, 255)),
            ("Coin", 24, 24, (255, 200, 40, 255)),
            ("guiMessageBox", 32, 32, (40, 50, 70, 200)), ("guiMessageBox-Selected", 32, 32, (60, 85, 130, 200)),
            ("guiErrorBox", 32, 32, (110, 20, 20, 200)), ("guiSuccessBox", 32, 32, (20, 90, 30, 200)),
            ("UnusedSlot", 110, 110, (90, 90, 100, 255)), ("SlotLevelBorder", 110, 20, (0, 0, 0, 160)),
            ("Particle", 16, 16, (255, 255, 255, 255)),
            ("XboxButtons/ButtonA", 64, 64, (60, 180, 60, 255)), ("XboxButtons/ButtonB", 64, 64, (200, 50, 50, 255)),
            ("XboxButtons/ButtonX", 64, 64, (50, 100, 220, 255)), ("XboxButtons/ButtonY", 64, 64, (230, 200, 40, 255)),
            ("XboxButtons/ButtonBack", 64, 64, (150, 150, 150, 255)),
            ("XboxButtons/LeftThumbstick", 64, 64, (80, 80, 80, 255))]:
        texture("Images/" + n, w, h, c)
    texture("Images/SlotImageBorder", 112, 112, (210, 210, 210, 255), border=True)  # frames the 110x110 slot

    # Mesh textures: lock/key colours and one per textured Player mesh
    for n, c in [("locknkey_texport_red", (220, 40, 40)), ("locknkey_texport_green", (40, 200, 60)),
                 ("locknkey_texport_blue", (50, 90, 230)), ("locknkey_texport_yellow", (240, 220, 40)),
                 ("Fish", (255, 140, 30)), ("FireFish", (230, 30, 20)), ("Bumper", (40, 190, 60)),
                 ("Spiker", (140, 140, 140)), ("Coin", (255, 205, 30)), ("Powerup", (255, 80, 20)),
                 ("UnbreakableBarrier", (255, 190, 120)), ("ExitOn", (60, 255, 60)), ("ExitOff", (60, 60, 60)),
                 ("EmitterOrange", (255, 130, 20))]:
        texture("Meshes/Textures/" + n, 8, 8, c + (255,))

    # Cube maps
    cube("Images/GemRefractions", (200, 230, 255))
    for n, c in [("Blue", (60, 110, 200)), ("Miami", (255, 130, 180)), ("Volume", (120, 60, 170)),
                 ("Grey", (128, 128, 128)), ("Red", (170, 40, 40)), ("Space", (8, 8, 16))]:
        cube("Skyboxes/" + n, c)

    # Models: boxes (half sizes). Player meshes are drawn at ~0.008 scale, tiles at 1.
    t = lambda n: "Textures/" + n
    model("Meshes/Player", [
        ("Fish", (25, 60, 35), t("Fish"), False), ("FireFish", (25, 60, 35), t("FireFish"), False),
        ("Bumper", (50, 50, 50), t("Bumper"), False), ("Spiker", (45, 45, 45), t("Spiker"), False),
        ("Coin", (45, 45, 12), t("Coin"), False), ("Powerup", (40, 40, 40), t("Powerup"), False),
        ("UnbreakableBarrier", (47, 47, 47), t("UnbreakableBarrier"), False),
        ("Exit-On", (30, 30, 30), t("ExitOn"), False), ("Exit-Off", (30, 30, 30), t("ExitOff"), False),
        ("EmitterOrange", (40, 40, 40), t("EmitterOrange"), False),
        ("Heart", (40, 40, 40), "", False), ("Key", (35, 20, 10), "", False), ("Lock", (45, 45, 45), "", False),
        ("UnBreakableCore", (35, 35, 35), "", False)])
    model("Meshes/AllTiles", [
        ("Tile-Edge-Outer", (0.5, 0.5, 0.5), "", False), ("Tile-CornerCW-Outer", (0.5, 0.5, 0.5), "", False),
        ("Tile-CornerCCW-Outer", (0.5, 0.5, 0.5), "", False), ("Tile-Gem", (0.4, 0.4, 0.4), "", False),
        ("Tile-Crystal", (0.4, 0.4, 0.4), "", False), ("Tile-Edge-Inner", (0.45, 0.45, 0.45), "", False)])
    model("Skyboxes/Cube", [("Cube", (1, 1, 1), "", True)])  # seen from inside

    tile_effect()
    skybox_effect()
    water_effect()
    particle_effect()

    for n in ["BonusPoints", "BonusPointsComplete", "TakeDamage", "CrystalBreak", "SpecialCrystalBounce",
              "CrystalBounce", "Powerup", "Key", "Coin", "Heart", "Bouncer", "ExitLevel", "Unlock", "Jump"]:
        sound("Sounds/" + n, 0.1)
    for n in ["TitleMusic", "IntroMusic", "EndMusic"]:
        sound("Music/" + n, 1.0)
    song("Music/LevelMusic", 1000)

    orange = ((255, 120, 20, 255), (255, 200, 60, 255))
    white = ((255, 255, 255, 255), (255, 255, 255, 255))
    for args in [
            ("PickupExplosion", 800, 0.8, 1, 1, 3, (0, 0, 0), 0.2, (255, 255, 220, 255), (255, 240, 160, 255), 0.08, 0.15, 0.02, 0.05),
            ("CoinExplosion", 400, 0.8, 1, 1, 3, (0, 0, 0), 0.2, (255, 220, 60, 255), (255, 250, 150, 255), 0.08, 0.12, 0.02, 0.04),
            ("HeartExplosion", 400, 0.8, 1, 1, 3, (0, 0, 0), 0.2, (255, 60, 60, 255), (255, 160, 160, 255), 0.08, 0.12, 0.02, 0.04),
            ("FireTrail", 1500, 0.5, 0, 0.2, 0.6, (0, 0, 0), 0.5, *orange, 0.12, 0.2, 0.02, 0.05),
            ("StarTrail", 800, 0.5, 0, 0, 0.2, (0, 0, 0), 1, (160, 200, 255, 255), (255, 255, 255, 255), 0.04, 0.08, 0.01, 0.02),
            ("PowerupRespawn", 1000, 1, 0, 0.3, 0.8, (0, 0, 0), 0.5, *orange, 0.06, 0.1, 0.01, 0.03),
            ("CrystalShellExplosion", 1500, 1, 3, 0, 0.5, (0, 0, 0), 0.2, *white, 0.06, 0.1, 0.01, 0.02),
            ("CrystalInnerExplosion", 1500, 0.6, 1, 1, 3, (0, 0, 0), 0.2, *white, 0.08, 0.12, 0.02, 0.04),
            ("FireHazard", 500, 0.5, 1, 0, 0.3, (0, 0, 0), 1, (255, 100, 10, 255), (255, 200, 40, 255), 0.2, 0.3, 0.3, 0.45),
            ("CreditsFireTrail", 2000, 1, 0, 10, 40, (0, 60, 0), 0.5, *orange, 12, 20, 3, 6)]:  # screen pixels
        particles(*args)


if __name__ == "__main__":
    main()
