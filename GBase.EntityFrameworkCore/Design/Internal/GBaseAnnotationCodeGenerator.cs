using Microsoft.EntityFrameworkCore.Design;

namespace GBase.EntityFrameworkCore.Design.Internal
{
    /// <summary>
    /// Generates the code for GBase annotations when a model is scaffolded.
    /// </summary>
    internal class GBaseAnnotationCodeGenerator : AnnotationCodeGenerator
    {
        public GBaseAnnotationCodeGenerator(AnnotationCodeGeneratorDependencies dependencies)
            : base(dependencies)
        {
        }
    }
}
