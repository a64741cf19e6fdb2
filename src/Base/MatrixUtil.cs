/*
 * Builds a dim-by-dim string matrix with "1" on the diagonal and "0" elsewhere, so dim 2 writes as
 * "1 0 0 1".
 */
namespace PwbServerAddin.Base
{
    class MatrixUtil
    {
        public Matrix GetIdentity(int dim)
        {
            Matrix result = new Matrix(dim, dim);
            result.Initialize("0");
            for (int index = 0; index < dim; index++)
            {
                result[index, index] = "1";
            }
            return result;
        }
    }
}
