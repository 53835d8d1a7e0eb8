// Stand-in for the Petzold.Media3D library (ViewportInfo, LineRange), which can't be had: only the
// members Axon's main window calls, worked out from the viewport's camera.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace Petzold.Media3D
{
    /// <summary>
    /// A line in 3D space between two points, such as the line under a point of a viewport.
    /// </summary>
    public struct LineRange
    {
        public LineRange(Point3D point1, Point3D point2)
        {
            Point1 = point1;
            Point2 = point2;
        }

        public Point3D Point1 { get; }
        public Point3D Point2 { get; }

        /// <summary>
        /// The point of the line, extended as far as needed, at height z.
        /// </summary>
        public Point3D PointFromZ(double z)
        {
            double t = (z - Point1.Z) / (Point2.Z - Point1.Z);
            return Point1 + t * (Point2 - Point1);
        }
    }

    public static class ViewportInfo
    {
        /// <summary>
        /// Gives the line, from the near to the far plane of the viewport's camera, that is seen at
        /// a 2D point of the viewport. Returns false for a camera other than an orthographic one (the
        /// one the main window uses), or a viewport with no size.
        /// </summary>
        public static bool Point2DtoPoint3D(Viewport3D viewport, Point point, out LineRange range)
        {
            range = new LineRange();

            OrthographicCamera camera = viewport.Camera as OrthographicCamera;
            double width = viewport.ActualWidth, height = viewport.ActualHeight;
            if (camera == null || width == 0 || height == 0)
                return false;

            // The camera's own axes: looking along look, with right and up across the view.
            Vector3D look = camera.LookDirection;
            look.Normalize();
            Vector3D right = Vector3D.CrossProduct(look, camera.UpDirection);
            right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, look);

            // The point relative to the viewport's centre, as fractions of its width, Y upward.
            double x = (point.X - width / 2) / width;
            double y = (height / 2 - point.Y) / width;

            // The camera's Width spans the viewport's width; every line runs along look.
            Vector3D offset = right * (x * camera.Width) + up * (y * camera.Width);
            Point3D near = camera.Position + offset + look * camera.NearPlaneDistance;
            Point3D far = camera.Position + offset + look * camera.FarPlaneDistance;

            // The camera's transform moves it, and so the line, about the scene.
            if (camera.Transform != null)
            {
                near = camera.Transform.Transform(near);
                far = camera.Transform.Transform(far);
            }

            range = new LineRange(near, far);
            return true;
        }
    }
}
