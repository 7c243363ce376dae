/*
 * Provides row-stored 4x4 float matrices for column vectors, unit quaternions and a scalar lerp.
 * The mat4 builders (translate, rotations, scale, perspective, object2world) all go through load,
 * one row per vec4. Products read right to left. interpolateSrt splits two matrices into scale,
 * rotation and translation: rotation goes through quaternion.fromMatrix and slerp and back through
 * toMatrix, while scale and translation go through lerps. asArray hands the matrix to GL in column
 * order.
 */
using System;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble.InteropTypes
{
	/// <summary>
	/// 4x4 matrix stored as its rows x, y, z and w. Vectors are columns, so a transform puts its
	/// translation into the last column (x.w, y.w, z.w) and a * b applies b first.
	/// </summary>
	[ComVisible(false)]
	public struct mat4
	{
		/// <summary>
		/// One vec4 per row; x.w, y.w and z.w hold the translation.
		/// </summary>
		public vec4 x, y, z, w;

		/// <summary>
		/// Row 1, column 4, which is the x translation.
		/// </summary>
		public float M14 => x.w;

		/// <summary>
		/// The sixteen values row by row.
		/// </summary>
		public static mat4 load(double m11, double m12, double m13, double m14,
		                        double m21, double m22, double m23, double m24,
		                        double m31, double m32, double m33, double m34,
		                        double m41, double m42, double m43, double m44)
		{
			// load assigns all four rows, which the struct needs before it can be returned.
			mat4 ret;
			ret.x = vec4.make(m11, m12, m13, m14);
			ret.y = vec4.make(m21, m22, m23, m24);
			ret.z = vec4.make(m31, m32, m33, m34);
			ret.w = vec4.make(m41, m42, m43, m44);
			return ret;
		}

		public static mat4 identity()
		{
			return load(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
		}

		public static mat4 translate(float tx, float ty, float tz)
		{
			// For example, translate(1, 2, 3) times the point (0, 0, 0, 1) gives (1, 2, 3, 1); a
			// direction with w 0 is left unmoved.
			return load(1, 0, 0, tx, 0, 1, 0, ty, 0, 0, 1, tz, 0, 0, 0, 1);
		}

		public static mat4 scale(float s)
		{
			// Uniform scale of the three axes; w stays 1, so translations are not scaled.
			return load(s, 0, 0, 0, 0, s, 0, 0, 0, 0, s, 0, 0, 0, 0, 1);
		}

		public static mat4 rotatex(float angle)
		{
			float c = (float)System.Math.Cos(angle), s = (float)System.Math.Sin(angle);
			// A positive angle turns y toward z: at 90 degrees (0, 1, 0) becomes (0, 0, 1).
			return load(1, 0, 0, 0, 0, c, -s, 0, 0, s, c, 0, 0, 0, 0, 1);
		}

		public static mat4 rotatey(float angle)
		{
			float c = (float)System.Math.Cos(angle), s = (float)System.Math.Sin(angle);
			// A positive angle turns z toward x: at 90 degrees (0, 0, 1) becomes (1, 0, 0).
			return load(c, 0, s, 0, 0, 1, 0, 0, -s, 0, c, 0, 0, 0, 0, 1);
		}

		public static mat4 rotatez(float angle)
		{
			float c = (float)System.Math.Cos(angle), s = (float)System.Math.Sin(angle);
			// A positive angle turns x toward y: at 90 degrees (1, 0, 0) becomes (0, 1, 0).
			return load(c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
		}

		/// <summary>
		/// Projection of the given vertical field of view in degrees onto GL's clip space, looking
		/// down -z.
		/// </summary>
		public static mat4 perspective(double fovy, double aspect, double near, double far)
		{
			// fovy * PI / 360 is half the angle in radians, and f is its cotangent; fovy 90 gives
			// f 1. The third row maps z = -near to depth -1 and z = -far to +1 after the divide,
			// and the last row puts -z into w.
			double f = 1.0 / System.Math.Tan(fovy * System.Math.PI / 360.0);
			return load(f / aspect, 0, 0, 0,
			            0, f, 0, 0,
			            0, 0, (far + near) / (near - far), 2.0 * far * near / (near - far),
			            0, 0, -1, 0);
		}

		/// <summary>
		/// Scales, then rotates about z, x and y in that order (angles in radians), then moves to
		/// the position.
		/// </summary>
		public static mat4 object2world(float px, float py, float pz, float rx, float ry, float rz, float s)
		{
			// The rightmost factor applies first, so scale comes first and translation last.
			return translate(px, py, pz) * rotatey(ry) * rotatex(rx) * rotatez(rz) * scale(s);
		}

		/// <summary>
		/// Blends two transforms by their parts: scale and translation linearly, rotation along
		/// the shortest arc. t 0 gives a, t 1 gives b.
		/// </summary>
		public static mat4 interpolateSrt(mat4 a, mat4 b, float t)
		{
			// Scale is taken as the length of each axis column and divided out before the rotation
			// is read, since fromMatrix needs a pure rotation. Any shear or projection in a or b
			// is lost.
			vec3 sa = a.scales(), sb = b.scales();
			quaternion ra = quaternion.fromMatrix(a.withoutScale(sa)), rb = quaternion.fromMatrix(b.withoutScale(sb));
			vec3 s = vec3.lerp(sa, sb, t);
			mat4 r = quaternion.slerp(ra, rb, t).toMatrix();
			// Rotation times a diagonal scale, so the scale acts first. For example, scales 1 and
			// 3 at t 0.5 give 2.
			mat4 ret = r * load(s.x, 0, 0, 0, 0, s.y, 0, 0, 0, 0, s.z, 0, 0, 0, 0, 1);
			// r times the scale has a zero last column, so the translation is lerped into place
			// afterwards.
			ret.x.w = MathHelper.Lerp(a.x.w, b.x.w, t);
			ret.y.w = MathHelper.Lerp(a.y.w, b.y.w, t);
			ret.z.w = MathHelper.Lerp(a.z.w, b.z.w, t);
			return ret;
		}

		/// <summary>
		/// The lengths of the three axis columns.
		/// </summary>
		vec3 scales()
		{
			return new vec3(~new vec3(x.x, y.x, z.x), ~new vec3(x.y, y.y, z.y), ~new vec3(x.z, y.z, z.z));
		}

		mat4 withoutScale(vec3 s)
		{
			// A zero scale gives a zero reciprocal instead of infinity, so that column becomes
			// zeros rather than NaN. The translation and bottom row are reset to 0, 0, 0, 1.
			float ix = s.x == 0 ? 0 : 1 / s.x, iy = s.y == 0 ? 0 : 1 / s.y, iz = s.z == 0 ? 0 : 1 / s.z;
			// Every entry of a column is divided by that column's own scale: column 1 by s.x,
			// column 2 by s.y and column 3 by s.z.
			return load(x.x * ix, x.y * iy, x.z * iz, 0, y.x * ix, y.y * iy, y.z * iz, 0, z.x * ix, z.y * iy, z.z * iz, 0, 0, 0, 0, 1);
		}

		/// <summary>
		/// The 16 values column by column, as glUniformMatrix4fv takes them untransposed.
		/// </summary>
		public float[] asArray()
		{
			// The translation lands at indices 12, 13 and 14, as the column-order layout requires.
			return new[] { x.x, y.x, z.x, w.x, x.y, y.y, z.y, w.y, x.z, y.z, z.z, w.z, x.w, y.w, z.w, w.w };
		}

		/// <summary>
		/// A singular matrix gives all zeros.
		/// </summary>
		public mat4 inverse()
		{
			// m is row by row, and inv holds the adjugate (transposed cofactors) laid out the same
			// way. The determinant is expanded along row 0 using inv's first column.
			float[] m = { x.x, x.y, x.z, x.w, y.x, y.y, y.z, y.w, z.x, z.y, z.z, z.w, w.x, w.y, w.z, w.w };
			var inv = new float[16];
			inv[0] = m[5] * m[10] * m[15] - m[5] * m[11] * m[14] - m[9] * m[6] * m[15] + m[9] * m[7] * m[14] + m[13] * m[6] * m[11] - m[13] * m[7] * m[10];
			inv[4] = -m[4] * m[10] * m[15] + m[4] * m[11] * m[14] + m[8] * m[6] * m[15] - m[8] * m[7] * m[14] - m[12] * m[6] * m[11] + m[12] * m[7] * m[10];
			inv[8] = m[4] * m[9] * m[15] - m[4] * m[11] * m[13] - m[8] * m[5] * m[15] + m[8] * m[7] * m[13] + m[12] * m[5] * m[11] - m[12] * m[7] * m[9];
			inv[12] = -m[4] * m[9] * m[14] + m[4] * m[10] * m[13] + m[8] * m[5] * m[14] - m[8] * m[6] * m[13] - m[12] * m[5] * m[10] + m[12] * m[6] * m[9];
			inv[1] = -m[1] * m[10] * m[15] + m[1] * m[11] * m[14] + m[9] * m[2] * m[15] - m[9] * m[3] * m[14] - m[13] * m[2] * m[11] + m[13] * m[3] * m[10];
			inv[5] = m[0] * m[10] * m[15] - m[0] * m[11] * m[14] - m[8] * m[2] * m[15] + m[8] * m[3] * m[14] + m[12] * m[2] * m[11] - m[12] * m[3] * m[10];
			inv[9] = -m[0] * m[9] * m[15] + m[0] * m[11] * m[13] + m[8] * m[1] * m[15] - m[8] * m[3] * m[13] - m[12] * m[1] * m[11] + m[12] * m[3] * m[9];
			inv[13] = m[0] * m[9] * m[14] - m[0] * m[10] * m[13] - m[8] * m[1] * m[14] + m[8] * m[2] * m[13] + m[12] * m[1] * m[10] - m[12] * m[2] * m[9];
			inv[2] = m[1] * m[6] * m[15] - m[1] * m[7] * m[14] - m[5] * m[2] * m[15] + m[5] * m[3] * m[14] + m[13] * m[2] * m[7] - m[13] * m[3] * m[6];
			inv[6] = -m[0] * m[6] * m[15] + m[0] * m[7] * m[14] + m[4] * m[2] * m[15] - m[4] * m[3] * m[14] - m[12] * m[2] * m[7] + m[12] * m[3] * m[6];
			inv[10] = m[0] * m[5] * m[15] - m[0] * m[7] * m[13] - m[4] * m[1] * m[15] + m[4] * m[3] * m[13] + m[12] * m[1] * m[7] - m[12] * m[3] * m[5];
			inv[14] = -m[0] * m[5] * m[14] + m[0] * m[6] * m[13] + m[4] * m[1] * m[14] - m[4] * m[2] * m[13] - m[12] * m[1] * m[6] + m[12] * m[2] * m[5];
			inv[3] = -m[1] * m[6] * m[11] + m[1] * m[7] * m[10] + m[5] * m[2] * m[11] - m[5] * m[3] * m[10] - m[9] * m[2] * m[7] + m[9] * m[3] * m[6];
			inv[7] = m[0] * m[6] * m[11] - m[0] * m[7] * m[10] - m[4] * m[2] * m[11] + m[4] * m[3] * m[10] + m[8] * m[2] * m[7] - m[8] * m[3] * m[6];
			inv[11] = -m[0] * m[5] * m[11] + m[0] * m[7] * m[9] + m[4] * m[1] * m[11] - m[4] * m[3] * m[9] - m[8] * m[1] * m[7] + m[8] * m[3] * m[5];
			inv[15] = m[0] * m[5] * m[10] - m[0] * m[6] * m[9] - m[4] * m[1] * m[10] + m[4] * m[2] * m[9] + m[8] * m[1] * m[6] - m[8] * m[2] * m[5];
			float det = m[0] * inv[0] + m[1] * inv[4] + m[2] * inv[8] + m[3] * inv[12];
			// Only an exact zero counts as singular; a nearly singular matrix still gets very
			// large entries.
			float f = det == 0 ? 0 : 1 / det;
			return load(inv[0] * f, inv[1] * f, inv[2] * f, inv[3] * f, inv[4] * f, inv[5] * f, inv[6] * f, inv[7] * f,
			            inv[8] * f, inv[9] * f, inv[10] * f, inv[11] * f, inv[12] * f, inv[13] * f, inv[14] * f, inv[15] * f);
		}

		public static mat4 operator *(mat4 a, mat4 b)
		{
			// b's columns are gathered so each result entry is a row of a dotted with a column of
			// b.
			vec4 c0 = new vec4(b.x.x, b.y.x, b.z.x, b.w.x), c1 = new vec4(b.x.y, b.y.y, b.z.y, b.w.y);
			vec4 c2 = new vec4(b.x.z, b.y.z, b.z.z, b.w.z), c3 = new vec4(b.x.w, b.y.w, b.z.w, b.w.w);
			return load(a.x.dot(c0), a.x.dot(c1), a.x.dot(c2), a.x.dot(c3),
			            a.y.dot(c0), a.y.dot(c1), a.y.dot(c2), a.y.dot(c3),
			            a.z.dot(c0), a.z.dot(c1), a.z.dot(c2), a.z.dot(c3),
			            a.w.dot(c0), a.w.dot(c1), a.w.dot(c2), a.w.dot(c3));
		}

		public static vec4 operator *(mat4 m, vec4 v)
		{
			// Each result component is one row of m dotted with v.
			return vec4.make(m.x.dot(v), m.y.dot(v), m.z.dot(v), m.w.dot(v));
		}

		public override string ToString()
		{
			// One row per line, each written by vec4's tostring.
			return x.tostring() + "\n" + y.tostring() + "\n" + z.tostring() + "\n" + w.tostring();
		}
	}

	/// <summary>
	/// Unit quaternion for rotations, (x, y, z) the axis part and w the angle part.
	/// </summary>
	[ComVisible(false)]
	public struct quaternion
	{
		public float x, y, z, w;

		public quaternion(float ax, float ay, float az, float aw)
		{
			x = ax; y = ay; z = az; w = aw;
		}

		/// <summary>
		/// The rotation of a matrix whose upper 3x3 part is a pure rotation.
		/// </summary>
		public static quaternion fromMatrix(mat4 m)
		{
			// The branch divides by the largest of the four quantities, trace or a diagonal entry,
			// to keep s away from zero. For example, the identity has trace 3, so s is 4 and the
			// result is (0, 0, 0, 1).
			float trace = m.x.x + m.y.y + m.z.z;
			quaternion q;
			if (trace > 0)
			{
				float s = (float)System.Math.Sqrt(trace + 1) * 2;
				q = new quaternion((m.z.y - m.y.z) / s, (m.x.z - m.z.x) / s, (m.y.x - m.x.y) / s, s / 4);
			}
			else if (m.x.x > m.y.y && m.x.x > m.z.z)
			{
				// x.x is the largest diagonal entry here, so the x component is the large one
				// computed directly.
				float s = (float)System.Math.Sqrt(1 + m.x.x - m.y.y - m.z.z) * 2;
				q = new quaternion(s / 4, (m.x.y + m.y.x) / s, (m.x.z + m.z.x) / s, (m.z.y - m.y.z) / s);
			}
			else if (m.y.y > m.z.z)
			{
				float s = (float)System.Math.Sqrt(1 + m.y.y - m.x.x - m.z.z) * 2;
				q = new quaternion((m.x.y + m.y.x) / s, s / 4, (m.y.z + m.z.y) / s, (m.x.z - m.z.x) / s);
			}
			else
			{
				float s = (float)System.Math.Sqrt(1 + m.z.z - m.x.x - m.y.y) * 2;
				q = new quaternion((m.x.z + m.z.x) / s, (m.y.z + m.z.y) / s, s / 4, (m.y.x - m.x.y) / s);
			}
			return q;
		}

		/// <summary>
		/// Spherical interpolation along the shorter arc; t 0 gives a, t 1 gives b.
		/// </summary>
		public static quaternion slerp(quaternion a, quaternion b, float t)
		{
			// q and -q give the same rotation; negating b when the dot product is negative makes
			// the blend take the shorter arc.
			float cos = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
			if (cos < 0)
			{
				b = new quaternion(-b.x, -b.y, -b.z, -b.w);
				cos = -cos;
			}
			// Plain linear weights are kept when the two are almost parallel (cos at least
			// 0.9995), where sin(angle) is near zero and dividing by it would blow up.
			float wa = 1 - t, wb = t;
			if (cos < 0.9995f)
			{
				double angle = System.Math.Acos(cos), sin = System.Math.Sin(angle);
				// At t 0 the weights are 1 and 0, and at t 1 they are 0 and 1, so the ends are
				// exactly a and b.
				wa = (float)(System.Math.Sin((1 - t) * angle) / sin);
				wb = (float)(System.Math.Sin(t * angle) / sin);
			}
			var q = new quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
			// Renormalising gives a unit quaternion even after the linear path, which shortens it.
			float length = (float)System.Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
			return new quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
		}

		public mat4 toMatrix()
		{
			// The standard rotation matrix of a unit quaternion; a non-unit input adds scale. The
			// translation is zero.
			return mat4.load(1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w), 0,
			                 2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w), 0,
			                 2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y), 0,
			                 0, 0, 0, 1);
		}
	}

	[ComVisible(false)]
	public static class MathHelper
	{
		public static float Lerp(float value1, float value2, float amount)
		{
			// amount is not clamped: Lerp(2, 4, 0.25) is 2.5 and amount 2 gives 6.
			return value1 + (value2 - value1) * amount;
		}
	}
}
