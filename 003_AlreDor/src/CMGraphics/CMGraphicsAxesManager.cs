using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using AlreDor.Model;
using CMUtils;
using VelriRia;
using GlmNet;

using GLInt = System.Int32;
using GLUInt = System.UInt32;
using GLFloat = System.Single;
using GLChar = System.SByte;
using GLByte = System.Byte;
using GLSizei = System.Int32;
using GLTypeHeader = System.IntPtr;
using GLSizeiPtr = System.IntPtr;
using GLIntPtr = System.IntPtr;
using GLVoidPtr = System.IntPtr;
using GLEnum = System.UInt32;
using GLIntArray = System.Int32[];
using GLUIntArray = System.UInt32[];
using GLFloatArray = System.Single[];
using GLString = System.String;
using GLMapBitField = System.UInt32;

namespace AlreDor.CMGraphics
    {
    public class CMGraphicsAxesManager
        {
        uint																					AxesVAO;								//	OpenGL Vertex Array Object for cylindrical OpenGL axes
        uint																					AxesVertices;							//	OpenGL Vertex Buffer containing axes vertices
        uint																					AxesElements;							//	OpenGL Element Buffer containing axes elements, draw commands that use vertices

        uint																					AxisLabelVAO;
        uint																					AxisLabelABCTexture;
        uint																					AxisLabelXYZTexture;

        uint																					AxisTexCoordsXYZ;
        uint																					AxisTexCoordsABC;
        uint																					AxisLabelLocations;

        CMGraphicsEngine 																		Creator;                                //  OpenGL gen buffers and arrays proxy

        List<CMStructure>																		AxesToDraw = new List<CMStructure>();   // List of structures to draw axes for

        bool																					AxesShowCones;							//	indicates type of axes to show, cones or not
        float																					AxesShaftLengthFactor;					//	length factor for axes shaft
        float																					AxesWidthFactor;						//	width factor 
        
        string																					AxesFontName;							//	axis label font name
        float																					AxesFontSize;							//	axis label font size
        VelriRia.CMFontStyle																	AxesFontStyle;							//	axis label font style


        private const float																		kAxisShaftRadius        = 1.0f;     //  Specifies AVPs radius
        private const float																		kAxisConeRadius         = 5.0f;     //  Deafult cone radius
        private const float																		kAxisShaftLength        = 38;       //  Specifies AVPs shaft length
        private const float																		kAxisConeHeight         = 15.388f;  //  Specifies AVPs cone height
        private const float																		kAxisLabelOffset        = 5;        //  Specifies distance between away from end of arrow
        private const float																		kAxisPadding			= 10;		//	Padding between border of view and axes position, when we fit snugly

        private const double																	kMinAxisTolerance 		= 0.0001;

        private static int 																		kNumAxialCylinderSegments = 10;

        /// <summary>
        /// Constructor. Sets up initial axis primitive and axis labels VAO.
        /// </summary>
        /// 
        public CMGraphicsAxesManager(CMGraphicsEngine graphicsEngine)
            {
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            
            AxesShowCones = true;
            AxesShaftLengthFactor = 1.0f;
            AxesWidthFactor = 1.0f;
            AxesFontName = "Verdana";
			AxesFontSize = 14;
			AxesFontStyle = CMFontStyle.Default();

			GenerateAxisPrimitive();
            GenerateAxisLabels(graphicsEngine);
            }


		/// <summary>
		/// Queue up axes for drawing later
		/// </summary>

        public void DrawAxes(CMStructure structure)
            {
            AxesToDraw.Add(structure);
            }


		/// <summary>
		/// Clear the queue of axes to draw
		/// </summary>
		
        public void ClearDrawLists()
            {
            AxesToDraw.Clear();
            }



        /// <summary>
        /// Draw axes. Call after all crystals drawn, we want the axes to appear on top of the structure at all times
		/// 
		/// Axes used must always be the axes from a visible structure only; you can't vary axis types independently 
		/// </summary>
		/// 
		/// <param name="graphicsEngine">engine to use for drawing</param>
		/// <param name="viewPort">size of the viewport in physical pixels</param>
		/// <param name="hiliteColor">colour of hilite used for drawing structure, hiliting axes is no longer a thing</param>
		/// <param name="isExportingGraphics">If true, only draw the axes when they are positioned at the centre</param>

		public void Draw(CMGraphicsEngine graphicsEngine, Size viewPort, CMColor hiliteColor, bool isExportingGraphics)
            {
            CMStructure current = null;
            
            int count = 0;
            
            foreach (CMStructure cms in AxesToDraw)
                {
                if (cms.Visible)
                    {
                    count++;
                    current = cms;
                    }
                }

            if (count > 1)
                {
                current = null;
                
                foreach (CMStructure cms in AxesToDraw) 
                    {
                    if (cms.Visible) 
                        {
                        current = cms;
                        break;
                        }
                    }
                }
            
            if (isExportingGraphics)
            {
	            if (current != null && current.Axes.Position != CMAxialVectorPosition.kAxialVectorPositionCentre)
		            return;
            }
           
            if (current != null)
                {
				// Geometry is rebuilt only when the shape settings differ from the cached ones,
				// because regenerating creates new GL objects.
				if (current.Axes.ShowCones != AxesShowCones || current.Axes.ShaftLengthFactor != AxesShaftLengthFactor || current.Axes.WidthFactor != AxesWidthFactor)
					{
	                AxesShowCones = current.Axes.ShowCones;
	                AxesShaftLengthFactor = (float) current.Axes.ShaftLengthFactor;
	                AxesWidthFactor = (float) current.Axes.WidthFactor;

					GenerateAxisPrimitive();
					}
                }

            DrawAxes(graphicsEngine, viewPort);

            if (current != null && current.Axes.ShowLabels)
                {
				// Label textures are rebuilt only when the font changes; the font name, size and
				// style are cached to compare against.
				if (!current.Axes.FontName.Equals(AxesFontName) || current.Axes.FontSize != AxesFontSize || !current.Axes.FontStyle.Equals(AxesFontStyle))
	                {
	                AxesFontName = current.Axes.FontName;
	                AxesFontSize = (float) current.Axes.FontSize;
	                AxesFontStyle = current.Axes.FontStyle;
	                GenerateAxisLabels(graphicsEngine);
	                }
                
                DrawAxisLabels(graphicsEngine, viewPort, hiliteColor);
                }
            }
        



        /// <summary>
        /// Draws axes i.e. 3D arrows that start at the point of origin and point in the direction of the specified axis.
        /// Renders each axis separately to allow for locking onto a particular axis.
        /// </summary>
  
        private void DrawAxes(CMGraphicsEngine graphicsEngine, Size viewPort)
            {
        //  Set OpenGL viewing parameters, including shader and view port
        
            gl.DepthMask(gl.TRUE);
            gl.Enable(gl.DEPTH_TEST);
            gl.Disable(gl.CULL_FACE);

			CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;	
			
            uint program = graphicsEngine.SetActiveShaderProgram("axesShader");
            
            gl.BindVertexArray(AxesVAO);
            gl.BindBuffer(gl.ARRAY_BUFFER, AxesVertices);
            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, AxesElements);

            GLInt location = gl.GetAttribLocation(program, "vPosition");
            
            if (location != -1)
                {
                gl.BindBuffer(gl.ARRAY_BUFFER, AxesVertices);
                gl.VertexAttribPointer((uint) location, 3, gl.FLOAT, false, 0, IntPtr.Zero);
                gl.EnableVertexAttribArray((uint) location);
                }
				
			location = gl.GetUniformLocation(program, "ambientIntensity");
			float ambientBrightness = plotSpecs.UseAmbientLighting ? (float) plotSpecs.AmbientIntensity : 0;
			gl.Uniform1f(location, ambientBrightness);
			
            GLInt baseLocation = gl.GetUniformLocation(program, "lightPositions");
            GLInt enableLocation = gl.GetUniformLocation(program, "lightEnabled");
                                    
            // The light uniforms form arrays, so the location of element i is the base location
            // plus i. Four lights are always written.
            if (baseLocation != -1)
            	{
            	gl.Uniform1i(enableLocation, plotSpecs.UseSpotlight1 ? 1 : 0);
            	gl.Uniform4f(baseLocation, (float) plotSpecs.LightDirection1.X, (float) plotSpecs.LightDirection1.Y, (float) plotSpecs.LightDirection1.Z, (float) plotSpecs.PointIntensity1);

            	gl.Uniform1i(enableLocation+1, plotSpecs.UseSpotlight2 ? 1 : 0);
            	gl.Uniform4f(baseLocation+1, (float) plotSpecs.LightDirection2.X, (float) plotSpecs.LightDirection2.Y, (float) plotSpecs.LightDirection2.Z, (float) plotSpecs.PointIntensity2);

            	gl.Uniform1i(enableLocation+2, plotSpecs.UseSpotlight3 ? 1 : 0);
            	gl.Uniform4f(baseLocation+2, (float) plotSpecs.LightDirection3.X, (float) plotSpecs.LightDirection3.Y, (float) plotSpecs.LightDirection3.Z, (float) plotSpecs.PointIntensity3);

            	gl.Uniform1i(enableLocation+3, plotSpecs.UseSpotlight4 ? 1 : 0);
            	gl.Uniform4f(baseLocation+3, (float) plotSpecs.LightDirection4.X, (float) plotSpecs.LightDirection4.Y, (float) plotSpecs.LightDirection4.Z, (float) plotSpecs.PointIntensity4);
            	}
            
            GLInt rotationLocation = gl.GetUniformLocation(program, "rotationMatrix");
            GLInt translationLocation = gl.GetUniformLocation(program, "translationMatrix");
            GLInt colorLocation = gl.GetUniformLocation(program, "color");
            GLInt cor = gl.GetUniformLocation(program, "centreOfRotation");
            GLInt projection = gl.GetUniformLocation(program, "projectionMatrix");
            GLInt scale = gl.GetUniformLocation(program, "scaleMatrix");
            GLInt axesMaterial = gl.GetUniformLocation(program, "axesMaterial");
            
                        
            foreach (CMStructure structure in AxesToDraw)
                {
                float scaleFactor = 0;
                CMVector plotCentre = new CMVector();

                mat4 proj = AxialProjection(ref scaleFactor, ref plotCentre, graphicsEngine, structure, viewPort);

                gl.UniformMatrix4fv(projection, 1, 0, proj.to_array());
                
                // Sets the centre of rotation: zero when the axes are in the centre, one when they
                // sit in a corner.
                if (structure.Axes.Position == CMAxialVectorPosition.kAxialVectorPositionCentre)
                	gl.Uniform4f(cor, 0, 0, 0, 0);
                else
                	gl.Uniform4f(cor, 1, 1, 1, 0);
                	
				vec3 planarScale = new vec3((float) plotCentre.X, (float) plotCentre.Y, (float) plotCentre.Z);
				vec3 offsetPosition = structure.Axes.OffsetPosition();

				// Corner placement comes from the structure's offset position times plotCentre,
				// one factor per component.
				mat4 trans = glm.translate(mat4.identity(), offsetPosition * planarScale);
                gl.UniformMatrix4fv(translationLocation, 1, 0, trans.to_array());

                mat4 scalingMat = glm.scale(mat4.identity(), new vec3(scaleFactor, scaleFactor, scaleFactor));
                gl.UniformMatrix4fv(scale, 1, 0, scalingMat.to_array());
				
                CMReflectivity reflectivity = structure.Axes.Reflectivity;
                gl.Uniform4f(axesMaterial, (float) reflectivity.Ambient, (float) reflectivity.Diffuse, (float) reflectivity.Specular, 1.0f * reflectivity.Focus);
                
                CMColor[] colors = { structure.Axes.XColor, structure.Axes.YColor, structure.Axes.ZColor };
                
                bool doingAnaglyphStereo = structure.PlotSpecs.UseStereo && structure.PlotSpecs.StereoMode == CMStereoMode.kStereoModeRedBlue;
                                
                // The same arrow mesh is drawn three times, each time with the rotation that turns
                // +z onto one crystal axis.
                for (int index = 0; index < 3; index++)
                    {
                    vec3 axis = new vec3(0, 0, 0);
                    axis[index] = 1.0f;
                        
                    mat4 rot = BasisForAxis(axis, structure.OriMat);

                    gl.UniformMatrix4fv(rotationLocation, 1, 0, rot.to_array());
					
					if (doingAnaglyphStereo)
						{
						// In red/blue stereo, colours are replaced by their luminance (weights
						// 0.299, 0.587 and 0.114) so the coloured arrows don't fight with the eye
						// filters.
						float gValue = (float) (0.299 *  colors[index].Red + 0.587 *  colors[index].Green + 0.114 *  colors[index].Blue);
						gl.Uniform4f(colorLocation, gValue, gValue, gValue, 1.0f);
		                }
					else
						{
						gl.Uniform4f(colorLocation, (float) colors[index].Red, (float) colors[index].Green, (float) colors[index].Blue, 1.0f);
		                }

                    gl.DrawElements(gl.TRIANGLES, (15 * kNumAxialCylinderSegments), gl.UNSIGNED_INT, IntPtr.Zero);
                    }
                }
        
	        gl.BindVertexArray(0);
            }



                
        /// <summary>
        /// Render Axis Labels
        /// </summary>
        /// 
        /// <param name="graphicsEngine">The graphics engine to use for drawing</param>
        /// <param name="hiliteColor">Colour of axis labels, the same as the hilite</param>
        /// 

        private void DrawAxisLabels(CMGraphicsEngine graphicsEngine, Size viewPort, CMColor hiliteColor)
            {
			//	OpenGL set up for drawing
			//	note we can't modify location of VertexAttribPointer for text coordinates because it's not in scope for drawing this object
		
			uint program = graphicsEngine.SetActiveShaderProgram("axisLabelShader");
            
            GLInt textureLocation = gl.GetUniformLocation(program, "labelTexture");
            GLInt rotationLocation = gl.GetUniformLocation(program, "orientationMatrix");
            GLInt projectionLocation = gl.GetUniformLocation(program, "projectionMatrix");
            GLInt structureCentreLoc = gl.GetUniformLocation(program, "structureCentre");
            GLInt scale = gl.GetUniformLocation(program, "scale");
            GLInt pixelSizeLoc = gl.GetUniformLocation(program, "pixelSize");
            GLInt screenScalingLoc = gl.GetUniformLocation(program, "screenScaleFactor");
            GLInt depthMinimaLoc = gl.GetUniformLocation(program, "depthMinima");
            GLInt textInnerColor = gl.GetUniformLocation(program, "textInnerColor");
            GLInt originOffset = gl.GetUniformLocation(program, "originOffset");
            
            GLUInt textureUnit = graphicsEngine.GetTextureUnit();
            
            gl.BindVertexArray(AxisLabelVAO);
            gl.Disable(gl.CULL_FACE);
     
            gl.ActiveTexture(textureUnit);
            gl.Uniform1i(textureLocation, (GLInt) (textureUnit - gl.TEXTURE0)); 

			gl.Uniform1i(depthMinimaLoc, 7);

			CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;
			float scaleFactor = graphicsEngine.DPIScaleFactor();
			
			gl.Uniform1f(screenScalingLoc, scaleFactor);

			float shaftLength;
			float shaftRadius;
			float coneHeight;
			float coneRadius;
			
			GetAxisShaftLength(out shaftLength, out shaftRadius, out coneHeight, out coneRadius);
			
			// The labels sit beyond the arrow tip by the label offset plus half the font size.
			// This distance must match the budget reserved in AxialProjection.
			float screenDistance = shaftLength + coneHeight + kAxisLabelOffset + 0.5f * AxesFontSize;
			gl.Uniform1f(originOffset, screenDistance);
						
			// For high-quality output each pixel covers half as much of the view, so twice the
			// reciprocal is used, matching gain in AxialProjection.
			float gain = graphicsEngine.DrawHiQ ? 2f : 1f;
			gl.Uniform2f(pixelSizeLoc, gain / viewPort.Width, gain / viewPort.Height);

			//	Draw all labels for the crystal structure
			//	Because the flat labels pixel size on screen depends on number of coords, we just use a standard 3 labels
			
            foreach (CMStructure cms in AxesToDraw)
                {
                gl.BindTexture(gl.TEXTURE_2D, cms.Axes.Type == CMAxialVectorType.kAxialVectorTypeABC ? AxisLabelABCTexture : AxisLabelXYZTexture);

                mat4 ori = cms.OriMat.ToMat4();
                // The orientation matrix is uploaded transposed here, unlike in DrawAxes.
                gl.UniformMatrix4fv(rotationLocation, 1, 1, ori.to_array());

                float scaleFact = 0;
                CMVector plotCentre = new CMVector();
                mat4 proj = AxialProjection(ref scaleFact, ref plotCentre, graphicsEngine, cms, viewPort);
                gl.UniformMatrix4fv(projectionLocation, 1, 0, proj.to_array());

				vec3 offsetPosition = cms.Axes.OffsetPosition();
                gl.Uniform4f(structureCentreLoc, (float) -plotCentre.X * offsetPosition.x, (float) -plotCentre.Y * offsetPosition.y, (float) plotCentre.Z * offsetPosition.z, 1.0f);
                gl.Uniform1f(scale, scaleFact);

                // Attribute 1 is switched per structure between the two sets of texture
                // coordinates, so structures can mix abc and xyz labels in one pass.
                gl.BindBuffer(gl.ARRAY_BUFFER, cms.Axes.Type == CMAxialVectorType.kAxialVectorTypeXYZ ? AxisTexCoordsXYZ : AxisTexCoordsABC);
                gl.VertexAttribPointer(1, 4, gl.FLOAT, false, 0, IntPtr.Zero);
                gl.EnableVertexAttribArray(1);

                bool doingAnaglyphStereo = cms.PlotSpecs.UseStereo && cms.PlotSpecs.StereoMode == CMStereoMode.kStereoModeRedBlue;
                
                CMColor[] colors = { hiliteColor, hiliteColor, hiliteColor };
                                 
                for (GLInt index = 0; index < 3; index++)
                    {
					if (doingAnaglyphStereo)
						{
						float gValue = (float) (0.299 *  colors[index].Red + 0.587 *  colors[index].Green + 0.114 *  colors[index].Blue);
						gl.Uniform4f(textInnerColor, gValue, gValue, gValue, 1.0f);
		                }
					else
						{
						gl.Uniform4f(textInnerColor, (float) colors[index].Red, (float) colors[index].Green, (float) colors[index].Blue, 1.0f);
		                }
		                
                    // Each label is drawn as a single point (index 0, 1 or 2 into the location
                    // buffer); the shader expands it into a textured quad.
                    gl.DrawArrays(gl.POINTS, index, 1);
                    }
                }
  
  			gl.BindVertexArray(0);
            graphicsEngine.ReleaseTextureUnit(textureUnit);
            }


       

		/// <summary>
		/// Get axis shaft length and other dimensions according to settings
		/// </summary>
		
		void GetAxisShaftLength(out float shaftLength, out float shaftRadius, out float coneHeight, out float coneRadius)
			{
            shaftLength = kAxisShaftLength * AxesShaftLengthFactor;
            shaftRadius = kAxisShaftRadius * AxesWidthFactor;
            coneHeight = kAxisConeHeight;
            
            float factor = AxesWidthFactor;
			coneRadius = kAxisConeRadius * factor;
				
			// With a positive width factor, kAxisConeRadius is larger than kAxisShaftRadius, so
			// this branch only runs for a zero or negative factor. It keeps the cone from becoming
			// narrower than the shaft.
			if (coneRadius < shaftRadius)
				{
				coneRadius = shaftRadius;
				}
			else
				{
				coneHeight = kAxisConeHeight * factor;
				shaftLength -= kAxisConeHeight * (factor - 1.0f);
				
				// A very wide cone could take more length than the shaft has, so the shaft stops
				// at zero and the arrow becomes longer than usual.
				if (shaftLength < 0)
					shaftLength = 0;
				}
			
            // Without cones, the cone collapses to the shaft's width with no height, and the shaft
            // gains half a cone height so the arrow keeps a visible length.
            if (!AxesShowCones)
                {
                shaftLength += 0.5f * kAxisConeHeight;
                coneRadius = shaftRadius;
                coneHeight = 0;
                }
			}



		/// <summary>
		/// Generate OpenGL primitive VAO for axes.
		/// </summary>
		
        private void GenerateAxisPrimitive()
            {
            float shaftLength;
            float shaftRadius;
            float coneHeight;
            float coneRadius;
            
            GetAxisShaftLength(out shaftLength, out shaftRadius, out coneHeight, out coneRadius);
        	
            int howMany = kNumAxialCylinderSegments;

            int count = 3 * (howMany + howMany + howMany + 3);
            
            float[] vertices = new float[count];
			double theta = 2 * Math.PI / (1.0 * howMany);
			double angle = 0;
			int index = 0;

			for (int a = 0; a < howMany; a++)
				{
				index = 3 * a;
				double  sinTheta = Math.Sin(angle);
				double  cosTheta = Math.Cos(angle);
				vertices[index++] = (float) (shaftRadius * sinTheta);
				vertices[index++] = (float) (shaftRadius * cosTheta);
				vertices[index++] = 0;

				index = 3 * a + 3 * howMany;
				vertices[index++] = (float) (shaftRadius * sinTheta);
				vertices[index++] = (float) (shaftRadius * cosTheta);
				vertices[index++] = shaftLength;

				index = 3 * a + 6 * howMany;
				vertices[index++] = (float) (coneRadius * sinTheta);
				vertices[index++] = (float) (coneRadius * cosTheta);
				vertices[index++] = shaftLength;
				
				angle += theta;
				}
			index = 3 * (3 * howMany);
			vertices[index++] = 0;
			vertices[index++] = 0;
			vertices[index++] = 0;
			vertices[index++] = 0;
			vertices[index++] = 0;
			vertices[index++] = shaftLength;
			vertices[index++] = 0;
			vertices[index++] = 0;
			vertices[index++] = shaftLength + coneHeight;
		
			//	Create the triangles
			//	An important lightweight object that provides indeces for drawing the new set triangles needed
			//	because of the complex surface needed for detecting picking when clicking on axes
			
			uint baseIndex = (uint) (3 * howMany);
			uint secondIndex = baseIndex + 1;
			uint thirdIndex = baseIndex + 2;
			// There are 15 indices per segment: 3 each for the base cap, the cone's bottom disc
			// and the cone surface, and 6 for the two shaft side triangles. DrawAxes draws exactly
			// 15 * kNumAxialCylinderSegments indices, so the two counts must stay equal.
			int elementsLength = howMany * 15;
    		uint[] elements = new uint[elementsLength];
			
			index = 0;
			
			for (int a = 0; a < howMany; a++)
				{
				elements[index++] = baseIndex;
				elements[index++] = (GLUInt) a;
				elements[index++] = (GLUInt) (a+1);
				}
			// The last triangle of the fan would reach index n, which is on the next ring, so it
			// is closed back onto vertex 0.
			elements[index-1] = 0;
			
			for (int a = 0; a < howMany; a++)
				{
				elements[index++] = secondIndex;
				elements[index++] = (GLUInt) (a + 2 * howMany);
				elements[index++] = (GLUInt) (a + (2 * howMany + 1));
				}
			// Same closing step for the cone's bottom disc: the last triangle wraps back onto the
			// first vertex of the cone ring.
			elements[index-1] = (GLUInt) (2 * howMany);
				
			for (int a = 0; a < howMany; a++)
				{
				elements[index++] = thirdIndex;
				elements[index++] = (GLUInt) (a + 2 * howMany);
				elements[index++] = (GLUInt) (a + (2 * howMany + 1));
				}
			// The cone surface shares the cone ring with the disc; only the centre differs, using
			// the tip instead of the cone base centre.
			elements[index-1] = (GLUInt) (2 * howMany);

			for (int a = 0; a < howMany; a++)
				{
				elements[index++] = (GLUInt) a;
				elements[index++] = (GLUInt) (a + howMany);
				elements[index++] = (GLUInt) (a + howMany + 1);

				elements[index++] = (GLUInt) a;
				elements[index++] = (GLUInt) (a + howMany + 1);
				elements[index++] = (GLUInt) (a + 1);
				}
				
			// Rewrites the last shaft quad so it wraps around. The triangles become (n-1, n, 0)
			// and (n-1, 2n-1, n), joining the last segment to the first on both rings.
			index = 9 * howMany + 6 * (howMany - 1);
			elements[index+1] = (GLUInt) (howMany);
			elements[index+2] = 0;
			elements[index+4] = (GLUInt) (2 * howMany - 1);

            GLUIntArray array = new GLUInt[1];
			Creator.GenVertexArrays(1, array);
      		uint axes = array[0];
             
            gl.BindVertexArray(axes);
             
            GLUIntArray positionBufferID = new GLUInt[2];
			Creator.GenBuffers(2, positionBufferID);
			uint positionVBO = positionBufferID[0];
			uint positionEBO = positionBufferID[1];
	        				
			gl.BindBuffer(gl.ARRAY_BUFFER, positionVBO);                                 	//	Specify buffer for 3D structure vertex array
			// Sizes are in bytes: 4 bytes per float here and 4 bytes per uint for the element
			// buffer.
			gl.BufferData(gl.ARRAY_BUFFER, 4 * count, vertices, gl.STATIC_DRAW);				//	Copy vertices into the array directly
			
			gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, positionEBO);
			gl.BufferData(gl.ELEMENT_ARRAY_BUFFER, 4 * elementsLength, elements, gl.STATIC_DRAW);
			
			AxesVAO = axes;
			AxesVertices = positionVBO;
			AxesElements = positionEBO;
            }


        		
		/// <summary>
  		/// Generate vertex array object representing axis labels.
  		/// 
  		/// The geometry of the labels means we have to do fancy things with them: Have one size but generate sub textures.
  		/// In the end, this is really just 1 texture is just point location, and 1 point for each label, which is very important. The rest all comes from shader code.
		/// </summary>
        /// 
        
        private void GenerateAxisLabels(CMGraphicsEngine graphicsEngine)
            {
			uint program = graphicsEngine.SetActiveShaderProgram("axisLabelShader");
         
            //	Vertex array object

			GLUIntArray array = new GLUInt[1];
			Creator.GenVertexArrays(1, array);
      		AxisLabelVAO = array[0];
             
            gl.BindVertexArray(AxisLabelVAO);

            //	Texture objects
            
            GLUIntArray textureIDArray = new GLUInt[2];
			Creator.GenTextures(2, textureIDArray);
			AxisLabelABCTexture = textureIDArray[0];
			AxisLabelXYZTexture = textureIDArray[1];
			
            //	Buffers to store positions of axis vertices and texture coordinates for the text that will be rendered
			
			GLUIntArray bufferIDArray = new GLUInt[3];
			Creator.GenBuffers(3, bufferIDArray);
			AxisLabelLocations = bufferIDArray[0];
			AxisTexCoordsABC = bufferIDArray[1];
			AxisTexCoordsXYZ = bufferIDArray[2];
			
			//	Draw labels for axis keys into a texture
			
			string a = "a";
			string b = "b";
			string c = "c";
			
			string x = "x";
			string y = "y";
			string z = "z";
					
			float[] abcBoxes = new float[12];
			float[] xyzBoxes = new float[12];
			
			// The font is rasterised at twice the size so labels stay sharp; AxialProjection
			// allows for this when it reserves space for the labels.
			Font labelFont = FontUtils.GetFont(AxesFontName, AxesFontSize * 2f, AxesFontStyle);
			GenerateAxisLabelTexture(labelFont, AxisLabelABCTexture, AxisTexCoordsABC, a, b, c);
			GenerateAxisLabelTexture(labelFont, AxisLabelXYZTexture, AxisTexCoordsXYZ, x, y, z);
			
			//	Axis label locations - one per axis direction. Use to set correct offset at the correct particular time
			
			float[] axisLabelLocs = { 1, 0, 0,  0, 1, 0,  0, 0, 1 };
			gl.BindBuffer(gl.ARRAY_BUFFER, AxisLabelLocations);
			gl.BufferData(gl.ARRAY_BUFFER, 4 * axisLabelLocs.Length, axisLabelLocs, gl.STATIC_DRAW);
			gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
			gl.EnableVertexAttribArray(0);
			}
			


		/// <summary>
		/// Generate texture for axis labels. Rather complicated
		/// </summary>

		void GenerateAxisLabelTexture(Font labelFont, uint axisLabelTexture, uint axisTexCoords, string x, string y, string z)
			{
			SolidBrush blackBrush = new SolidBrush(System.Drawing.Color.White);
			SolidBrush whiteBrush = new SolidBrush(System.Drawing.Color.White);
			Pen whitePen = new Pen(whiteBrush, 1.0f);
			whitePen.LineJoin = LineJoin.Round;

			int frameWidth = 64;
			// The texture starts at 64 x 256 only so there is a Graphics to measure with; the real
			// size comes from the measured labels below and only ever widens past 64.
			int frameHeight = 256;
			
			Bitmap tempBitmap = new Bitmap(64, 256);
			Graphics gfx = Graphics.FromImage(tempBitmap);
			
			//	Column widths
			//	Allow for descenders
			
			float[] abcRects = new float[12];
			
			// Cells are stacked top to bottom with a 2 pixel margin on the left and above each
			// cell. Each cell is stored as left, top, right, bottom, so the array holds 3 cells of
			// 4 values.
			System.Drawing.SizeF size = gfx.MeasureString(x, labelFont);
			abcRects[0] = 2;												//	Left margin
			abcRects[1] = 2;												//	Top margin
			abcRects[2] = size.Width + 2;									//	Right margin
			abcRects[3] = abcRects[1] + size.Height; 						//	Bottom margin
			if (abcRects[2] > frameWidth)
				frameWidth = (int) Math.Ceiling(abcRects[2]);

			size = gfx.MeasureString(y, labelFont);
			abcRects[4] = 2;												//	Left margin
			abcRects[5] = abcRects[3] + 2;									//	Top margin
			abcRects[6] = size.Width + 2;									//	Right margin
			abcRects[7] = abcRects[5] + size.Height;						//	Bottom margin
			if (abcRects[6] > frameWidth)
				frameWidth = (int) Math.Ceiling(abcRects[6]);

			size = gfx.MeasureString(z, labelFont);
			abcRects[8] = 2;												//	Left margin
			abcRects[9] = abcRects[7] + 2;									//	Top margin
			abcRects[10] = size.Width + 2;									//	Right margin
			abcRects[11] = abcRects[9] + size.Height; 						//	Bottom margin
			if (abcRects[10] > frameWidth)
				frameWidth = (int) Math.Ceiling(abcRects[10]);

			// The height is the bottom edge of the last cell. For example, with three 20 pixel
			// high labels, the tops are 2, 24 and 46 and the height is 66.
			frameHeight = (int) Math.Ceiling(abcRects[11]);	
			
			//	Draw the labels
			
			tempBitmap = new Bitmap(frameWidth, frameHeight);
			gfx = Graphics.FromImage(tempBitmap);
			gfx.SmoothingMode = SmoothingMode.AntiAlias;
			gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
			gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;
			
			gfx.DrawString(x, labelFont, blackBrush, new System.Drawing.PointF(abcRects[0], abcRects[1]));
			gfx.DrawString(y, labelFont, blackBrush, new System.Drawing.PointF(abcRects[4], abcRects[5]));
			gfx.DrawString(z, labelFont, blackBrush, new System.Drawing.PointF(abcRects[8], abcRects[9]));


            //  Generate OpenGL texture
            
            gl.BindTexture(gl.TEXTURE_2D, axisLabelTexture);

            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
            
            // Four bytes per pixel are uploaded as RGBA straight from the locked bitmap, so the
            // bitmap's pixel layout has to be a 32 bit format that matches.
            BitmapData data = tempBitmap.LockBits(new Rectangle(0, 0, frameWidth, frameHeight), ImageLockMode.ReadOnly, tempBitmap.PixelFormat);
            GLSizei count = 4 * frameWidth * frameHeight;
            gl.TexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, (uint) frameWidth, (uint) frameHeight, 0, gl.RGBA, gl.UNSIGNED_BYTE, data.Scan0);
            tempBitmap.UnlockBits(data);

			//	The rectangles
	
			float[] values = (from float entry in abcRects select entry).Select((f, i) => (i % 2) == 1 ? f / frameHeight : f / frameWidth).ToArray();
			
			gl.BindBuffer(gl.ARRAY_BUFFER, axisTexCoords);
			// Each axis point later reads 4 of these floats through attribute 1, so the order of
			// the cells must match the order of the axis points in AxisLabelLocations.
			gl.BufferData(gl.ARRAY_BUFFER, 4 * values.Length, values, gl.STATIC_DRAW);
			}
			


        /// <summary>
        /// Constructs a change of basis matrix that rotates every axis we want to be parallel.
        /// 
        /// </summary>
        /// <returns>The for axis.</returns>
        /// <param name="axis">Axis.</param>
        /// <param name="oriMat">Ori mat.</param>
        
        mat4 BasisForAxis(vec3 axis, CMMatrix oriMat)
            {
            vec3 di;
            vec3 dj;
            vec3 dk = new vec3(0, 1, 0);

			//	Axis line in object space
			
			CMVector start = new CMVector(0, 0, 0);
			start = CMVectorMath.MultiplyMatrix(start, oriMat);
			CMVector end = new CMVector(axis.x, axis.y, axis.z);
			end = CMVectorMath.MultiplyMatrix(end, oriMat);
			end = CMVectorMath.SubtractVector(end, start);
			CMVectorMath.NormalizeInPlace(end);
			
			di = new vec3((float) end.X, (float) end.Y, (float) end.Z);
			di = glm.normalize(di);

			//	Special 90 or -90 cases need to swear out basis vector else cross product goes to zero and our basis pops
            
            if (Math.Abs(di.x) < kMinAxisTolerance && Math.Abs(di.z) < kMinAxisTolerance)
                {
                if (di.y > 0)
                    {
                    return new mat4(new vec4(1, 0, 0, 0), new vec4(0, 0, 1, 0), new vec4(0, 1, 0, 0), new vec4(0, 0, 0, 1));
                    }
                else
                    {
                    return new mat4(new vec4(1, 0, 0, 0), new vec4(0, 0, 1, 0), new vec4(0, -1, 0, 0), new vec4(0, 0, 0, 1));
                    }
                }
            else
                {
				// These are Gram–Schmidt style cross products: dj is at right angles to both the
				// axis and +y, and dk is then at right angles to dj and the axis.
				dj = glm.normalize(glm.cross(di, dk));
				dk = glm.normalize(glm.cross(dj, di));
                return new mat4(new vec4(dj.x, dj.y, dj.z, 0), new vec4(dk.x, dk.y, dk.z, 0), new vec4(di.x, di.y, di.z, 0), new vec4(0, 0, 0, 1));
                }
            }
            
                        
		/// <summary>
		/// Fixup mess of directions for axes, shared between DrawAxes() and DrawAxisLabels() because the required scale to draw the axes should be the same
		/// </summary>
			
		mat4 AxialProjection(ref float scale, ref CMVector plotCentre, CMGraphicsEngine graphicsEngine, CMStructure structure, Size viewportSize)
			{
			float shaftLength;
			float shaftRadius;
			float coneHeight;
			float coneRadius;
			
			GetAxisShaftLength(out shaftLength, out shaftRadius, out coneHeight, out coneRadius);
			
			CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;
			float scaleFactor = graphicsEngine.DPIScaleFactor();
			float gain = graphicsEngine.DrawHiQ ? 2 : 1;
			
			//	Figure out a nice size for the axes position assuming our model coordinate space is -1,1 in all 3 dimensions
            //	The largest width that can be used is the diagonal, ie. sqrt(3) * 2 = 3.46412 if we invert all axis directions
			//	We add a little bit of shortening to allow us to label the end of the axes
			
			float modelPlotSpaceRadius = shaftLength + coneHeight + kAxisLabelOffset + 0.75f * (float) AxesFontSize + kAxisPadding;
			modelPlotSpaceRadius *= scaleFactor;
			
			//	2 * modelPlotSpaceRadius is the whole shebang, and we want that to fit into the upper left corner
			//	So the lower left corner (in our coordinate system) is just the viewportsize less twice the modelPlotSpaceRadius
			//	Note that we go from 0 to +v, where as OpenGL viewport goes from -v to +v, so we halve the whole thing

			float unit = 2;

			//  If stereo mode is on, throw away half our viewport width so we draw into a smaller viewport twice to create our views
			
			float stereoFactor = unit;
			if (plotSpecs.UseStereo)
				{
				if (plotSpecs.StereoMode == CMStereoMode.kStereoModeStereoPair)
					stereoFactor *= 2;
				}

			// These are half sizes, because the orthographic volume runs from -v to +v. A
			// side-by-side stereo pair halves the width again, and high-quality output divides
			// both by the gain. For example, a 1000 pixel wide view in pair mode gives 250.
			float[] viewportDimensions = { viewportSize.Width / stereoFactor / gain, viewportSize.Height / unit / gain };
			
			//	Set projection matrix - orthographic to make sure our rendering has constant width rectangle
			//	This is the point where we need to think about the 3D plot specs as well if the rmade structures don't do that for us
			
			mat4 projectionMatrix;
			
			// Corner axes use their own pixel-scaled orthographic projection so their size doesn't
			// follow the model zoom. Centred axes use the model's projection and scale instead.
			if (structure.Axes.Position != CMAxialVectorPosition.kAxialVectorPositionCentre)
				{
				projectionMatrix = glm.ortho(-viewportDimensions[0], viewportDimensions[0], -viewportDimensions[1], viewportDimensions[1], -600, 600);
				
				//	Left eye loses when doing red / blue anaglyphs
				
				if (structure.PlotSpecs.UseStereo && structure.PlotSpecs.StereoMode == CMStereoMode.kStereoModeRedBlue)
					{
 					if (plotSpecs.UseStereo)
						{
						//  If rotating, we are supposed to rotate and aim at a location intersection of infinity plane
						//  This works out to translating leftwards i.e. -ve x by a distance, which is what it does
					
						float translation = (float) plotSpecs.StereoStandout / 2.54f * (72 / (float) plotSpecs.Scale) * (float) MathExtension.Tand(plotSpecs.StereoSeparation * 0.5) * Math.Sign(plotSpecs.StereoRotation);
                    	if (graphicsEngine.DrawHiQ)
                    	    {
                    	    translation *= 2;
                    	    }
                    	    
						projectionMatrix = glm.rotate(projectionMatrix, (float) (CMUtils.CMMath.DegToRad * plotSpecs.StereoRotation), new vec3(0, 1, 0));
						projectionMatrix = glm.translate(projectionMatrix, new vec3(translation, 0, 0));
						}
					}
				
				scale = scaleFactor;
				}
			else
				{
				projectionMatrix = plotSpecs.ProjectionMatrix;
				// For centred axes the size follows the model scale, and it is halved outside
				// high-quality output.
				scale = unit * scaleFactor / (float) plotSpecs.Scale;
				if (plotSpecs.UseStereo)
					{
					projectionMatrix = glm.translate(projectionMatrix, new vec3((float) plotSpecs.StereoStandout, 0, 0));
					projectionMatrix = glm.rotate(projectionMatrix, (float) (CMUtils.CMMath.DegToRad * plotSpecs.StereoRotation), new vec3(0, 1, 0));
					}
				if (!graphicsEngine.DrawHiQ)
					scale = scale / 2;
				}
			
			//	Default position of axes is now based on our 3D plot window size
			
			plotCentre.X = viewportDimensions[0] - modelPlotSpaceRadius;
			plotCentre.Y = viewportDimensions[1] - modelPlotSpaceRadius;
			plotCentre.Z = 0;
			
			//	then make sure our axes stay within the legal boundaries of our window
			//	because we now use the fonts at 2*, we need to scale up our test by 2 so the fonts don't go off screen
			
			if (structure.Axes.FitSnugly)
				{
				CMMatrix oriMat = structure.OriMat;
				// The first vector is the diagonal (-1,-1,-1), scaled to sqrt(3) times the cone
				// radius; the other three are the axes scaled to the full radius. Their rotated x
				// and y extents give the bounding box of the arrows.
				CMVector[]	axisVecs = {new CMVector(-1, -1, -1), new CMVector(1, 0, 0), new CMVector(0, 1, 0), new CMVector(0, 0, 1)};
				
				//	Shift defined space of characteristic 3 vectors and move to middle of characteristic space
				
				CMVector zero = new CMVector(modelPlotSpaceRadius, modelPlotSpaceRadius, 0);

				float Lfactor = modelPlotSpaceRadius;
				float Rfactor = (float) Math.Sqrt(3) * coneRadius * scaleFactor;
	
				// The range starts inverted, so the first vector sets both the minimum and the
				// maximum.
				CMRange xParms = new CMRange(Double.MaxValue, Double.MinValue);				//	Keep track of maximum and minimum widths
				CMRange yParms = new CMRange(Double.MaxValue, Double.MinValue);

				for (int index = 0; index < 4; index++)
					{
					//	Take one axis and transform, then get norm of vector and turn to shortest length
					
					axisVecs[index] = CMMatrixMath.MultiplyVector(oriMat, axisVecs[index]);
					CMVector norm = CMVectorMath.Normalize(axisVecs[index]);
					
					//	Turn normed vector to length of 1 (x & y), ignore z
					//	Translate the characteristic space toroughly into the middle of the view port
					//	Then find maximum extent of characteristic space in x and y directions
	
					float length;
					if (index > 0)
						length = Lfactor;
					else
						length = Rfactor;
					
					norm = CMVectorMath.CopyWithScale(norm, length);
					
					axisVecs[index] = CMVectorMath.Add(norm, zero);
					
					if (axisVecs[index].X < xParms.Min)
						xParms.Min = axisVecs[index].X;
					if (axisVecs[index].X > xParms.Max)
						xParms.Max = axisVecs[index].X;
						
					if (axisVecs[index].Y < yParms.Min)
						yParms.Min = axisVecs[index].Y;
					if (axisVecs[index].Y > yParms.Max)
						yParms.Max = axisVecs[index].Y;
					}
				
				//	Now move axes accordingly to centre this newly adjusted weird 3D characteristic space elsewhere within field of view
				
				float otherPadding = kAxisPadding * scaleFactor;
				CMVector adjust = new CMVector();
				
				switch (structure.Axes.Position)
					{
					// Centred axes need no snug adjustment.
					case CMAxialVectorPosition.kAxialVectorPositionCentre:
						{
						break;
						}
					
					case CMAxialVectorPosition.kAxialVectorPositionBottomLeft:
						{
						adjust.X = (xParms.Min);
						adjust.Y = (yParms.Min);
						break;
						}

					case CMAxialVectorPosition.kAxialVectorPositionTopLeft:
						{
						adjust.X = (xParms.Min);
						adjust.Y = 2 * modelPlotSpaceRadius - (yParms.Max);
						break;
						}

					case CMAxialVectorPosition.kAxialVectorPositionTopRight:
						{
						adjust.X = 2 * modelPlotSpaceRadius - (xParms.Max);
						adjust.Y = 2 * modelPlotSpaceRadius - (yParms.Max);
						break;
						}

					case CMAxialVectorPosition.kAxialVectorPositionBottomRight:
						{
						adjust.X = 2 * modelPlotSpaceRadius - (xParms.Max);
						adjust.Y = (yParms.Min);
						break;
						}
					}

				plotCentre.X += adjust.X - otherPadding;
				plotCentre.Y += adjust.Y - otherPadding;
				}



			//	Kludge: You can raise and lower the axes in the viewing plane to avoid visual conflict
			//	If block in the on / off position then the axes are occluded
			//	In ordinary mode where they are in the bottom left corner, raise them up (and right) a little bit
			//	in the mode where they are in the top left corner, lower them down a little bit
			
			if (structure.Axes.InsetAmount < 0.0)
				structure.Axes.InsetAmount = 0.0;
			else
				{
				if (structure.Axes.InsetAmount > 1.0)
					structure.Axes.InsetAmount = 1.0;
				}
				
			plotCentre.X -= (viewportDimensions[0] - modelPlotSpaceRadius) * structure.Axes.InsetAmount;
			plotCentre.Y -= (viewportDimensions[1] - modelPlotSpaceRadius) * structure.Axes.InsetAmount;
						
			return projectionMatrix;
			}
		}
    }
