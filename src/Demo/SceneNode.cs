/*
 * Base node of the scene tree. Update walks the tree parent first, running animators and composing
 * world matrices, and Render walks it again so subclasses can draw through the pre and post hooks.
 * Children are kept by name.
 */
using System.Collections.Generic;
using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo
{
	public class SceneNode
	{
		public string name;
		public RenderContext rendercontext;
		public SceneNode parent;
		
		public bool enabled = true;
		public bool visible = true;
		
		/// <summary>
		/// amatrix multiplies in ahead of the local transform built from pos, rot and scale;
		/// mmatrix holds the resulting world matrix.
		/// </summary>
		public mat4 amatrix = mat4.identity(); public mat4 mmatrix = mat4.identity(); 
		public mat4 mvmatrix = mat4.identity(); public mat4 mvpmatrix = mat4.identity();
		
		public vec4 pos = vec4.zero(); public vec4 rot = vec4.zero(); public double scale = 1.0;
		
		public mat4? pmatrix_prev;
		public Dictionary<string, mat4> pmatrices;
		
		public Dictionary<string, SceneNode> children = new Dictionary<string, SceneNode>();
		
		public List<Animator> animators = new List<Animator>();
		
		public bool has_poses { get { return (pmatrices != null && pmatrices.Count > 0); } }
		
		public void Update(double dt) {			
			vec4 bakedPos = pos;
			vec4 bakedRot = rot;
			double bakedScale = scale;
			
			foreach (Animator a in animators) {
				// The frame check lets a shared animator advance once per frame, while Apply still
				// runs for every node that holds it.
				if (a.last_frame != this.rendercontext.frame_index) {
					a.Update(dt);
					a.last_frame = this.rendercontext.frame_index;
				}
				a.Apply (this);
			}

			// The parent's mmatrix is already current because parents update before their
			// children, giving parent world matrix times amatrix times local transform.
			mat4 new_matrix = this.amatrix * mat4.object2world( pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, (float)scale );
			
			if (this.parent != null)
				mmatrix = this.parent.mmatrix * ( new_matrix );
			else
				mmatrix = new_matrix;
			
			this.UpdatePreChildren();
			foreach (KeyValuePair<string, SceneNode> entry in children) {
				entry.Value.Update(dt);
			}
			this.UpdatePostChildren();
			
			// pos, rot and scale are reassigned from the values taken before the animators ran.
			pos = bakedPos;
			rot = bakedRot;
			scale = bakedScale;
		}
		
		public void Render() {
			// A disabled node hides its whole subtree; visible only affects an ObjectNode's own
			// draw.
			if (enabled) {
				this.RenderPreChildren();
				
				// Computed after RenderPreChildren, so the camera view the root sets there is
				// already in the context.
				this.mvmatrix = rendercontext.vmatrix * this.mmatrix;
				this.mvpmatrix = rendercontext.pmatrix * this.mvmatrix;
				
				foreach (KeyValuePair<string, SceneNode> entry in children) {
					entry.Value.Render();
				}
				
				this.RenderPostChildren();
			}
		}
		
		public void AddChild(SceneNode node) {
			children[node.name] = node;
		}
		
		public void RemoveChild(SceneNode node) {
			children.Remove(node.name);
		}
		
		/// <summary>
		/// With recursively set, the same instance goes to every descendant; the last_frame check
		/// keeps it to one Update per frame.
		/// </summary>
		public void AddAnimator(Animator animator, bool recursively = false) {
			animators.Add(animator);
			
			if (recursively) {
				foreach(var entry in children) {
					entry.Value.AddAnimator(animator, recursively);
				}
			}
		}
		
		public void AddAnimatorTo(Animator animator, string nameToSearchFor) {
			// Useful for adding position animators later to objects that were previously unanimated.
			
			if (this.name == nameToSearchFor)
				animators.Add(animator);
			
			// The walk continues past a match, so every node with that name receives the same
			// instance.
			foreach(var entry in children) {
				entry.Value.AddAnimatorTo(animator, nameToSearchFor);
			}
		}
		
		public SceneNode FindChildByName(string nameToSearchFor) {
			if (this.name == nameToSearchFor)
				return this;
			
			foreach(var entry in children) {
				SceneNode obj = entry.Value.FindChildByName(nameToSearchFor);
				if (obj != null) {
					return obj;
				}
			}
			
			return null;
		}
		
		public void RemoveAllAnimators() {
			animators.Clear();
		}
		
		public virtual void UpdatePreChildren() {
		}
		
		public virtual void UpdatePostChildren() {
		}
		
		public virtual void RenderPreChildren() {
		}
		
		public virtual void RenderPostChildren() {
		}
		
		public SceneNode CreateDetachedCopy(SceneNode node) {
			// The anchor sits under this node; for an ObjectNode, a fresh object with the same
			// mesh and texture names goes under it and the source is disabled.
			SceneNode anchor = Jco.NewNull(this, node.name + "_copy_anchor");
			
			var node_o = node as ObjectNode;
			if (node_o != null) {
				var copyNode = Jco.NewObject(anchor, node.name + "_copy", node_o.obj_name, node_o.tex_name, null);
				
				node.enabled = false;
				copyNode.enabled = true;
				
				copyNode.parent = anchor;
				// Freezes the copy at the source's current world pose; its world matrix becomes
				// the anchor's matrix times that pose, with an identity local transform.
				copyNode.amatrix = node.mmatrix;
				copyNode.mmatrix = mat4.identity();
				copyNode.pos = vec4.zero();
				copyNode.rot = vec4.zero();
				copyNode.scale = 1.0;
			}
			
			return anchor;
		}
		
		// This is similar to CreateDetachedCopy, but much more basic and created to be used with particle systems.
		// Contrary to its predecessor, it keeps animators.
		public SceneNode GetParticleCopy(SceneNode newParent, string nameSuffix) {
			var node_source = this;
			SceneNode node_target;
			
			var node_source_o = node_source as ObjectNode;
			if (node_source_o != null) {
				node_target = Jco.NewObject(newParent, node_source.name + nameSuffix, node_source_o.obj_name, node_source_o.tex_name, null);
				
				var node_target_o = node_target as ObjectNode;
				node_target_o.color = node_source_o.color;
				node_target_o.specular = node_source_o.specular;
				node_target_o.ambient = node_source_o.ambient;
			} else {
				node_target = Jco.NewNull(newParent, node_source.name + nameSuffix);
			}
			
			// NewObject and NewNull take newParent's context; this switches the copy to the
			// source's context.
			node_target.rendercontext = this.rendercontext;
			
			node_target.enabled = true;
			node_target.visible = true;
			
			node_target.amatrix = node_source.amatrix;
			node_target.mmatrix = mat4.identity();
			
			// pmatrices and, below, the animators list are shared with the source by reference, so
			// an animator added to one node later runs on both.
			node_target.pmatrices = node_source.pmatrices;
			
			node_target.pos = vec4.zero();
			node_target.rot = node_source.rot;
			node_target.scale = node_source.scale;
			
			node_target.animators = node_source.animators;
			
			foreach (var entry in this.children) {
				var dupe = entry.Value.GetParticleCopy(node_target, "");
			}
			
			return node_target;
		}
		
		public void ChangeParent(SceneNode newParent) {
			var node = this;
			
			if (node.parent != null) {
				node.parent.RemoveChild(node);
			}
			
			node.parent = newParent;
			newParent.AddChild(node);
		}
	}
}
