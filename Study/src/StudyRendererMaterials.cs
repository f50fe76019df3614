/*
 * Holds a renderer with paired original and study material arrays and meshes.
 */
using System;
using UnityEngine;

[Serializable] public sealed class StudyRendererMaterials{public Renderer renderer;public Material[] original,study;public Mesh originalMesh,studyMesh;}
