/*
 * Finds where a small patch of an image downloaded from a URL repeats across the image, and
 * returns a rectangle spanning two of the strongest repeats. ShowRepeatPoints downloads and
 * converts the image, resets the per-call state and calls Find. Find resizes the image to 600
 * pixels wide, takes the densest AKAZE keypoint tile from the central half as a template, matches
 * it over the whole image, and stores the suppressed, normalised peaks in repeatFound and
 * repeatSimilarity. SetRepeatRect then uses FindTwoHighPoints to turn the top peak and a second
 * chosen peak into an x, y, width, height array. All results live in instance fields, so one call
 * must finish before the next starts.
 */
using System;
using System.Collections.Generic;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System.Net;
using System.Drawing;
using System.IO;

namespace RepeatDllCS
{
    public class RepeatPointsReturn : IRepeatPointsReturn
    {
        public struct Vector2
        {
            public float X;
            public float Y;

            public Vector2(float x, float y)
            {
                this.X = x;
                this.Y = y;
            }
        }
        /// <summary>
        /// Peak centres in original-image pixels, appended by Find; index i matches
        /// repeatSimilarity[i].
        /// </summary>
        List<Vector2> repeatFound = new List<Vector2>();
        /// <summary>
        /// Peak scores in descending order, divided by the top score so the first is 1; Find
        /// replaces the whole list, and ShowRepeatPoints does not clear it.
        /// </summary>
        List<float> repeatSimilarity = new List<float>();
        /// <summary>
        /// The two peaks chosen by FindTwoHighPoints that span the returned rectangle.
        /// </summary>
        System.Drawing.Point[] highPoint = new System.Drawing.Point[2];
        /// <summary>
        /// Integer copies of repeatFound, indexed like repeatSimilarity, so a score's IndexOf gives
        /// its point.
        /// </summary>
        System.Drawing.Point[] originalPoints;
        System.Drawing.Point[] repeatPoints;
        /// <summary>
        /// Result as x, y, width, height; it stays all zeros when no pair of peaks is found.
        /// </summary>
        int[] repeatRect= new int[4];

        float Distance(Vector2 a, Vector2 b)
        {
            //2D Vector 거리
            float d = (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
            d = (float)Math.Sqrt(d);
            return d;
        }
        /// <summary>
        /// Returns null for any failure in downloading or decoding, which ShowRepeatPoints turns
        /// into an ArgumentException.
        /// </summary>
        Bitmap DownloadImage(string url)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    Stream s = new MemoryStream(wc.DownloadData(url));
                    Bitmap img = Image.FromStream(s) as Bitmap;
                    return img;
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns a new four-element array on each call; any exception thrown by Find reaches the
        /// caller.
        /// </summary>
        public int[] ShowRepeatPoints(string url)
        {
            Bitmap original;
            Mat mat; 
            
            //URL에서 이미지 가져오기
            original = DownloadImage(url);
            if (original == null)
                throw new ArgumentException("Could not read an image from " + url, "url");

            //MAT형식으로 변환
            mat = original.ToMat();
            
            // Find appends to repeatFound, so the list is replaced here to drop the previous
            // call's peaks; repeatRect is replaced so that a failed pair search returns zeros.
            repeatFound = new List<Vector2>();
            repeatRect = new int[4];
            
           Find(mat);
            mat.Dispose();
            original.Dispose();

            repeatPoints = new System.Drawing.Point[repeatFound.Count];
            originalPoints = new System.Drawing.Point[repeatFound.Count];
            for(int i=0;i<repeatFound.Count;i++)
            {
                // Coordinates are truncated toward zero, e.g. 123.9 becomes 123.
                repeatPoints[i].X = (int)repeatFound[i].X;
                repeatPoints[i].Y = (int)repeatFound[i].Y;
                originalPoints[i] = repeatPoints[i];
            }

            SetRepeatRect();
            return repeatRect;
        }
        void SetRepeatRect()
        {
            int MinWidth = 5;
            int MinHeight = 5;
            if (FindTwoHighPoints())
            {
                int x = Math.Min(highPoint[0].X, highPoint[1].X);
                int y = Math.Min(highPoint[0].Y, highPoint[1].Y);
                int width = Math.Abs(highPoint[0].X - highPoint[1].X);
                int height = Math.Abs(highPoint[0].Y - highPoint[1].Y);

                // If the two points lie nearly in a row or column, the thin side takes the other
                // side's length: points (100,200) and (103,260) give width 3, so the result is
                // (100,200,60,60). Height is tested after width may have changed, so width 2 and
                // height 3 become 3 by 3.
                if (width <= MinWidth)
                    width = height;
                if (height <= MinHeight)
                    height = width;

                repeatRect[0] = x;
                repeatRect[1] = y;
                repeatRect[2] = width;
                repeatRect[3] = height;
            }
        }
        /// <summary>
        /// Returns false on any exception, including when there is only one distinct score, because
        /// the second index is then -1.
        /// </summary>
        bool FindTwoHighPoints()
        {
            try
            {
                //유사도 테이블을 복사하여 유사도 오름차순으로 정렬
                List<float> similarity = new List<float>(repeatSimilarity);
                similarity.Sort();

                //정렬 후 중복 제거
                List<float> similaritySorted = new List<float>();
                // An empty similarity list throws here, and the catch returns false, leaving
                // this call's repeatRect all zeros.
                float prev = similarity[0];
                similaritySorted.Add(similarity[0]);
                for (int i = 1; i < similarity.Count; i++)
                {
                    if (prev == similarity[i])
                        continue;
                    else
                    {
                        prev = similarity[i];
                        similaritySorted.Add(similarity[i]);
                    }
                }

                // IndexOf returns the first match, so equal scores all map to the earliest,
                // highest-ranked point with that score.
                highPoint[0] = originalPoints[repeatSimilarity.IndexOf(similaritySorted[similaritySorted.Count - 1])];
                int num = 1;
                highPoint[1] = originalPoints[repeatSimilarity.IndexOf(similaritySorted[similaritySorted.Count-num-1])];
                // highPoint[1] is replaced while it lies within 40 of highPoint[0] in both axes, so
                // the highest candidate at least 40 away in either axis is kept; if none qualifies,
                // the loop stops at the lowest distinct similarity and that point stays.
                while (Math.Abs(highPoint[0].X - highPoint[1].X) < 40 && Math.Abs(highPoint[0].Y - highPoint[1].Y) < 40)
                {
                    num++;
                    if(similaritySorted.Count-num-1<0)
                    {
                        break;
                    }
                    highPoint[1]=originalPoints[repeatSimilarity.IndexOf(similaritySorted[similaritySorted.Count - num - 1])];
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Worked sizes: a 1200x900 input is resized to 600x450, the central crop starts at
        /// (150,112) with size 300x225, the template is 30x22, the score map is 571x429 and
        /// calcScale is 30.
        /// </summary>
        void Find(Mat input)
        {
            int height = 600 * input.Height / input.Width;
            Mat resizedSrc = input.Resize(new OpenCvSharp.Size(600, height), 0, 0, InterpolationFlags.Linear);
            
            Mat cutImg = CropImage(resizedSrc, (int)(resizedSrc.Width * 0.25), (int)(resizedSrc.Height * 0.25), (int)(resizedSrc.Width * 0.5), (int)(resizedSrc.Height * 0.5));

            Mat imgBase = FindTarget(cutImg);

            int resultX = resizedSrc.Width - imgBase.Width + 1;
            int resultY = resizedSrc.Height - imgBase.Height + 1;

            Mat imgResult = new Mat(resultY, resultX, MatType.CV_32FC1);//비교 결과
            Cv2.MatchTemplate(resizedSrc, imgBase, imgResult, OpenCvSharp.TemplateMatchModes.CCoeffNormed);

            //0.3이하는 0으로
            float minScore = 0.3f;
            float maxScore = 1.0f;
            // ToZero keeps scores above 0.3 and sets the rest to 0, so the scan below skips them;
            // maxScore has no effect with this threshold type.
            Cv2.Threshold(imgResult, imgResult, minScore, maxScore, OpenCvSharp.ThresholdTypes.Tozero);

            float calcScale = Math.Max(imgBase.Width, imgBase.Height);                  //계산시 중첩되는 영역에 대해 비교하지 않기 위한 계수값
            bool isAreaOverlapped = false;                        //이미 중첩되는 영역이 있나;
            List<HighPos> highPosList = new List<HighPos>();            //검출된 리스트

            // Greedy suppression in row-major order: a positive score within calcScale of a kept
            // peak replaces that peak if it is higher, otherwise it is dropped, and only a score
            // far from every kept peak starts a new one. Replacement moves a peak, so two kept
            // peaks can end up closer than calcScale; the next pass handles that.
            for (int j = 0; j < imgResult.Rows; j++)
            {
                for (int i = 0; i < imgResult.Cols; i++)
                {
                    if (imgResult.Get<float>(j, i) <= 0)
                        continue;
                    isAreaOverlapped = false;
                    for (int k = 0; k < highPosList.Count; k++)
                    {
                        if (Distance(highPosList[k].pos, new Vector2(i, j)) < calcScale)
                        {
                            isAreaOverlapped = true;
                            if (imgResult.Get<float>(j, i) > highPosList[k].value)
                            {
                                HighPos highPos;
                                highPos.value = imgResult.Get<float>(j, i);
                                highPos.pos = new Vector2(i, j);
                                highPosList[k] = highPos;
                            }
                        }
                    }
                    if (!isAreaOverlapped)
                    {
                        HighPos highPos;
                        highPos.pos = new Vector2(i, j);
                        highPos.value = imgResult.Get<float>(j, i);
                        highPosList.Add(highPos);
                    }
                }
            }
            
            // Removes the later of two close peaks when the earlier one scores at least as high;
            // j-- keeps the index on the entry that shifted into the removed slot. A close pair in
            // which the later peak is higher is left in place.
            for (int i = 0; i < highPosList.Count - 1; i++)
            {
                for (int j = i + 1; j < highPosList.Count; j++)
                {
                    if (Distance(highPosList[i].pos, highPosList[j].pos) < calcScale)
                    {
                        if (highPosList[i].value >= highPosList[j].value)
                        {
                            isAreaOverlapped = true;
                            highPosList.Remove(highPosList[j]);
                            j--;
                        }
                    }
                }
            }

            highPosList.Sort(new HighPosSort());

            List<Vector2> peakPoints = new List<Vector2>();
            List<float> repeatResult = new List<float>();
            foreach (HighPos highPos in highPosList)
            {
                // Match positions are template top-left corners; adding half of calcScale on both
                // axes approximates the template centre, e.g. +15 for a 30x22 template.
                peakPoints.Add(new Vector2(highPos.pos.X + calcScale/2, highPos.pos.Y + calcScale/2));
                repeatResult.Add((float)highPos.value);
            }

            //51번째 데이터까지는, 그 이후 값이 0.001보다 크며,
            for(int i=50;i>0;i--)
            { 
              if (peakPoints.Count>i&&repeatResult[i] > 0.001)
                {
                    repeatResult[i - 1] = Math.Max(repeatResult[i - 1], repeatResult[i]);
                }
            }

            // If no score survived the threshold, the lists are empty and this index throws,
            // ending ShowRepeatPoints with an exception. Otherwise this is the highest score, so
            // after division the first value is 1.
            float max = repeatResult[0];

            //반환값 처리
            for (int i = 0; i < peakPoints.Count; i++)
            {
                // Scales back by the resize ratio: x 315 in a 600-wide image maps to 630 in a
                // 1200-wide input.
                Vector2 POI = new Vector2(peakPoints[i].X * input.Width / resizedSrc.Width, peakPoints[i].Y * input.Height / resizedSrc.Height);
                repeatFound.Add(POI);
                repeatResult[i] = repeatResult[i] / max;
            }

            repeatSimilarity = repeatResult;
            resizedSrc.Dispose();
            cutImg.Dispose();
            imgBase.Dispose();
            imgResult.Dispose();
        }
        /// <summary>
        /// Bins the crop's AKAZE keypoints into a 10x10 grid and returns the cell with the most
        /// keypoints. Ties go to the first cell in row-major order, and cell (0,0) is returned when
        /// no keypoints are found. Only keypoint positions are used; descriptors are computed into
        /// a scratch Mat and discarded.
        /// </summary>
        Mat FindTarget(Mat CropedInput) //이미지 자르기
        {
            //base
            AKAZE akaze = AKAZE.Create(
                        AKAZEDescriptorType.MLDB,
                        0,
                        3,
                        0.001f,
                        4,
                        4);

            OpenCvSharp.KeyPoint[] Points;
            Mat Descriptor = CropedInput.Clone();

            akaze.DetectAndCompute(CropedInput, null, out Points, Descriptor);
            akaze.Dispose();
            Descriptor.Dispose();

            int[,] countArray = new int[10, 10]; // 특징값이 포함된 구간 카운트횟수
                                                 // 배열 초기화 : 10x10
            for (int i = 0; i < 10; i++)
            {
                for (int j = 0; j < 10; j++)
                {
                    countArray[i, j] = 0;
                }
            }
            for (int i = 0; i < Points.Length; i++)
            {
                OpenCvSharp.Point2f Point = Points[i].Pt;
                // A keypoint at (157.6,40.2) in a 300x225 crop lands in row 40*10/225=1 and column
                // 157*10/300=5.
                countArray[(int)(Point.Y) * 10 / CropedInput.Height, (int)(Point.X) * 10 / CropedInput.Width]++;
            }

            int indexY = 0;
            int indexX = 0;
            int max = -1;

            for (int y = 0; y < 10; y++)
            {
                for (int x = 0; x < 10; x++)
                {
                    if (max < countArray[y, x])
                    {
                        max = countArray[y, x];
                        indexY = y;
                        indexX = x;
                    }
                }
            }
            // Cell (1,5) of a 300x225 crop gives a 30x22 tile at (150,22).
            int resultX = CropedInput.Width * indexX / 10;
            int resultY = CropedInput.Height * indexY / 10;
            Mat imgTarget = CropImage(CropedInput, resultX, resultY, CropedInput.Width / 10, CropedInput.Height / 10);
            return imgTarget;
        }
        /// <summary>
        /// Returns null if the Mat constructor throws for the given rectangle; on success the
        /// result is a view that shares pixel data with input.
        /// </summary>
        private Mat CropImage(Mat input, int x, int y, int width, int height)
        {
            try
            {
                Rect rect = new Rect(x, y, width, height);
                Mat output = new Mat(input, rect);
                return output;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// A candidate match: its score and its top-left position in the score map.
        /// </summary>
        struct HighPos
        {
            public double value;
            public Vector2 pos;
        }
        /// <summary>
        /// Orders by descending value, so List.Sort puts the best match first.
        /// </summary>
        private class HighPosSort : IComparer<HighPos>
        {
            public int Compare(HighPos a, HighPos b)
            {
                return b.value.CompareTo(a.value);
            }
        }
    }
}
