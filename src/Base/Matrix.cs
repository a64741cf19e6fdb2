/*
 * Holds a fixed-size grid of strings and converts it to and from a single space-separated line in
 * row-major order. The size is fixed by the constructor. Initialize fills every cell, and the
 * indexer reads or writes one. WriteToString and ReadFromString carry the whole grid to and from
 * text, which round-trips as long as no element contains a space.
 */
using System;

namespace PwbServerAddin.Base
{
    class Matrix
    {
        private int _Rows;
        private int _Cols;

        private string[,] _Elems;

        public Matrix(int rows, int cols)
        {
            _Rows = rows;
            _Cols = cols;
            // Cells stay null until Initialize or ReadFromString sets them, and a null cell adds
            // nothing to WriteToString's output.
            _Elems = new string[rows, cols];
        }

        public int Rows
        {
            get { return _Rows; }
        }

        public int Cols
        {
            get { return _Cols; }
        }

        public void Initialize(string value)
        {
            for (int rowIndex = 0; rowIndex < _Rows; rowIndex++)
            {
                for (int colIndex = 0; colIndex < _Cols; colIndex++)
                {
                    this[rowIndex, colIndex] = value;
                }
            }
        }

        public string this[int row, int col]
        {
            get { return _Elems[row, col]; }
            set { _Elems[row, col] = value; }
        }

        public string WriteToString()
        {
            string result = "";
            for (int rowIndex = 0; rowIndex < _Rows; rowIndex++)
            {
                for (int colIndex = 0; colIndex < _Cols; colIndex++)
                {
                    // A space goes before every element except the first, so a 2x2 grid of a,b,c,d
                    // becomes "a b c d" with no trailing space.
                    if (rowIndex != 0 || colIndex != 0)
                    {
                        result += " ";
                    }
                    result += this[rowIndex, colIndex];
                }
            }
            return result;
        }

        public void ReadFromString(string matrix)
        {
            // Null or empty input is rejected before splitting, so the matrix keeps its old
            // contents.
            if (matrix == null || matrix == "")
            {
                throw new ArgumentException("Matrix.ReadFromString: not a valid parameter for a matrix with size [" + _Rows + "," + _Cols + "]: [" + matrix + "]");
            }
            // split and check if matrix
            string[] strElems = matrix.Split(new char[] { ' ' }, StringSplitOptions.None);
            // Empty entries are kept, so two adjacent spaces count as one empty element. The count
            // must equal Rows*Cols exactly, for example 9 for a 3x3 grid, or the method throws
            // before any cell is written.
            if (strElems.Length != _Rows * _Cols)
            {
                throw new ArgumentException("Matrix.ReadFromString: not a valid parameter for a matrix with size [" + _Rows + "," + _Cols + "]: [" + matrix + "]");
            }
            // set the values
            int index = 0;
            for (int rowIndex = 0; rowIndex < _Rows; rowIndex++)
            {
                for (int colIndex = 0; colIndex < _Cols; colIndex++)
                {
                    // Elements are consumed in row-major order, so index always equals
                    // rowIndex*Cols+colIndex.
                    this[rowIndex, colIndex] = strElems[index];
                    index++;
                }
            }
        }
    }
}
