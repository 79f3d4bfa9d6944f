namespace LANLETRA.ProRender.Visualize.Api
{
    /// <summary>
    /// Published when the transform of a shader changes.
    /// </summary>
    public class RprVizShaderTransformChanged
    {
        /// <summary>
        /// Gets or sets the shader.
        /// </summary>
        /// <value>
        /// The shader.
        /// </value>
        public RprVizShader Shader { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RprVizShaderTransformChanged"/> class.
        /// </summary>
        /// <param name="shader">The shader.</param>
        public RprVizShaderTransformChanged(RprVizShader shader)
        {
            // The shader is stored as given, with no null check, so subscribers should not assume
            // a non-null value.
            Shader = shader;
        }
    }
}
