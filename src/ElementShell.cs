using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace chronicle
{
    /// <summary>
    /// An element's colour over a weapon, as a copy of every mesh of the model scaled 6%
    /// larger and parented to the original mesh, so it moves with it. The weapon keeps its
    /// own materials; the shell around it shows the element.
    /// </summary>
    public static class ElementShell
    {
        /// <summary>
        /// Six percent outside the model.
        /// </summary>
        public const float SHELL_SCALE = 1.06f;

        /// <summary>
        /// What the copies are called - renderers with this name are never copied again.
        /// </summary>
        public const string SHELL_NAME = "ElementShell";

        /// <summary>
        /// The element's own material over every mesh of the model.
        /// </summary>
        public static void Attach( GameObject _root, ElementType _element )
        {
            // ElementType.None gets no shell at all rather than a blank material.
            if ( _root == null || _element == ElementType.None )
            {
                return;
            }

            Attach( _root, ElementProperties.GetElement( _element )?.GetMaterial() );
        }

        /// <summary>
        /// A copy of every mesh under the root in the material - shells themselves are skipped.
        /// Returns how many shells were created.
        /// </summary>
        public static int Attach( GameObject _root, Material _material )
        {
            if ( _root == null || _material == null )
            {
                return 0;
            }

            // Collected before any shell is added, so the shells created in this loop are not
            // walked; true also includes inactive children.
            List<MeshRenderer> renderers = new List<MeshRenderer>( _root.GetComponentsInChildren<MeshRenderer>( true ) );
            int counter = 0;

            foreach ( MeshRenderer source in renderers )
            {
                // Guards repeated calls: shells left by an earlier Attach are found but not copied
                // again.
                if ( source.gameObject.name == SHELL_NAME )
                {
                    continue;
                }

                MeshFilter filter = source.GetComponent<MeshFilter>();

                if ( filter == null || filter.sharedMesh == null )
                {
                    continue;
                }

                GameObject shell = new GameObject( SHELL_NAME ) { layer = source.gameObject.layer };
                // false keeps local values, so the shell sits on the source mesh and only the
                // scale below enlarges it.
                shell.transform.SetParent( source.transform, false );
                shell.transform.localScale = Vector3.one * SHELL_SCALE;

                shell.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;

                MeshRenderer copy = shell.AddComponent<MeshRenderer>();
                // One slot per source submesh, and at least one, so every submesh is covered in
                // the element material.
                Material[] materials = new Material[ Mathf.Max( 1, source.sharedMaterials.Length ) ];

                for ( int m = 0; m < materials.Length; m++ )
                {
                    materials[ m ] = _material;
                }

                copy.sharedMaterials = materials;
                // Without shadows the enlarged copy does not throw a second, larger shadow.
                copy.shadowCastingMode = ShadowCastingMode.Off;

                counter += 1;
            }

            return counter;
        }
    }
}
