# Stands in for the lost QuadEffect.fx: writes Content/QuadEffect.xnb (MonoGame 3.8 DesktopGL, MGFX 10) from the two GLSL files beside it.
# Usage: python3 make_quadeffect.py <output .xnb path>
import os
import struct
import sys

HERE = os.path.dirname(os.path.abspath(__file__))


def s7(n):
	out = b''
	while n >= 0x80:
		out += bytes([(n & 0x7F) | 0x80])
		n >>= 7
	return out + bytes([n])


def bstr(text):
	data = text.encode('utf-8')
	return s7(len(data)) + data


def i32(n):
	return struct.pack('<i', n)


def u8(n):
	return struct.pack('<B', n)


def effect_key(body):
	def wrap(n):
		return (n + 2 ** 31) % 2 ** 32 - 2 ** 31
	h = -2128831035
	for b in body:
		h = wrap((h ^ b) * 16777619)
	h = wrap(h + (h << 13))
	h ^= h >> 7
	h = wrap(h + (h << 3))
	h ^= h >> 17
	h = wrap(h + (h << 5))
	return h


def shader(is_vertex, code, samplers, cbuffers, attributes):
	out = u8(is_vertex) + i32(len(code)) + code
	out += u8(len(samplers))
	for name, texture_slot, parameter in samplers:
		out += u8(0) + u8(texture_slot) + u8(texture_slot) + u8(0) + bstr(name) + u8(parameter)
	out += u8(len(cbuffers)) + b''.join(u8(c) for c in cbuffers)
	out += u8(len(attributes))
	for name, usage, index in attributes:
		out += bstr(name) + u8(usage) + u8(index) + struct.pack('<h', 0)
	return out


def parameter(cls, typ, name, value=None):
	out = u8(cls) + u8(typ) + bstr(name) + bstr('') + i32(0) + u8(1) + u8(1) + i32(0) + i32(0)
	if value is not None:
		out += struct.pack('<f', value)
	return out


def mgfx():
	vert = open(os.path.join(HERE, 'quadeffect.vert'), 'rb').read()
	frag = open(os.path.join(HERE, 'quadeffect.frag'), 'rb').read()
	# parameters: 0 backBufferWidth, 1 backBufferHeight, 2 halfPixelWidth, 3 halfPixelHeight, 4 depthTexture
	body = i32(1) + bstr('vs_uniforms_vec4') + struct.pack('<h', 32) + i32(2) + i32(0) + struct.pack('<H', 0) + i32(1) + struct.pack('<H', 16)
	body += i32(2)
	body += shader(1, vert, [], [0], [('vs_v0', 0, 0), ('vs_v1', 1, 0), ('vs_v2', 2, 0)])
	body += shader(0, frag, [('ps_s0', 0, 4)], [], [])
	body += i32(5)
	for name in ('backBufferWidth', 'backBufferHeight', 'halfPixelWidth', 'halfPixelHeight'):
		body += parameter(0, 3, name, 0.0)
	body += parameter(3, 7, 'depthTexture')
	body += i32(2)
	for technique in ('Default', 'OutlineGlow'):
		body += bstr(technique) + i32(0) + i32(1) + bstr('P0') + i32(0) + i32(0) + i32(1) + u8(0) + u8(0) + u8(0)
	return b'MGFX' + u8(10) + u8(0) + i32(effect_key(body)) + body + b'MGFX'


def xnb(effect):
	content = s7(1) + bstr('Microsoft.Xna.Framework.Content.EffectReader') + i32(0) + s7(0) + s7(1) + i32(len(effect)) + effect
	return b'XNBd' + u8(5) + u8(0) + i32(10 + len(content)) + content


if __name__ == '__main__':
	target = sys.argv[1]
	os.makedirs(os.path.dirname(os.path.abspath(target)), exist_ok=True)
	with open(target, 'wb') as f:
		f.write(xnb(mgfx()))
