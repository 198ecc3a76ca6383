// Stands in for the lost QuadEffect.fx (vertex shader): quads given in back-buffer pixels (x right, y down), tinted by the vertex colour.
uniform vec4 vs_uniforms_vec4[2];
uniform vec4 posFixup;
attribute vec4 vs_v0;
attribute vec4 vs_v1;
attribute vec4 vs_v2;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;
void main()
{
	gl_Position = vec4(vs_v0.x * 2.0 / vs_uniforms_vec4[0].x - 1.0, 1.0 - vs_v0.y * 2.0 / vs_uniforms_vec4[1].x, 0.0, 1.0);
	vFrontColor = vs_v1;
	vTexCoord0 = vs_v2;
	gl_Position.y = gl_Position.y * posFixup.y;
	gl_Position.xy += posFixup.zw * gl_Position.ww;
	gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}
