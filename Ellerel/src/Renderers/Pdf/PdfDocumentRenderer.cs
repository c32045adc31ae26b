using System.Security.Cryptography;
using Ellerel.Abstractions;
using Ellerel.Core;
using Ellerel.Fonts;
using Ellerel.Layout;

namespace Ellerel.Renderers.Pdf;

internal sealed class PdfDocumentRenderer(
	IReadOnlyDictionary<string, CustomFontVariants>? customFonts = null,
	DocumentMetadata? metadata = null,
	PdfRenderOptions? options = null,
	Watermark? watermark = null,
	string? hyphenationLanguage = null) : IDocumentRenderer<LayoutBox, byte[]>
{
	const float MINIMUM_PAGE_SIZE = 1f;

	private DocumentMetadata? _metadata = metadata;
	private Watermark? _watermark = watermark;
	readonly IReadOnlyDictionary<string, CustomFontVariants> _customFonts = customFonts ?? new Dictionary<string, CustomFontVariants>();
	readonly PdfFileBuilder _fileBuilder = new(
		options?.Standard ?? PdfStandard.PDF_A2,
		metadata,
		BuildEffectiveAttachments(options),
		options?.FacturX?.Profile,
		hyphenationLanguage,
		options?.Encryption);
	RuntimeFontResolver? _fontResolver;

	// The effective attachment list: the document's own plus, when Factur-X is
	// requested, the generated invoice data as the first entry.
	private static IReadOnlyList<PdfAttachment> BuildEffectiveAttachments(PdfRenderOptions? options)
	{
		// Without options there are no attachments, and the invoice data is not attached either.
		if (options is null)
		{
			return [];
		}

		var facturX = options.FacturX;
		if (facturX is null)
		{
			return options.Attachments;
		}

		var data = new PdfAttachment(
			FacturXOptions.FileNameFor(facturX.Profile),
			facturX.XmlContent,
			"text/xml",
			PdfAttachmentRelationship.ALTERNATIVE,
			"Factur-X invoice data");
		// When Factur-X is requested, the invoice XML always comes first, ahead of the document's
		// own attachments.
		return
		[
			data,
			.. options.Attachments
		];
	}

	// The watermark is placed relative to the page size it is drawn on.
	private PdfWatermarkContext? CreateWatermarkContext(float pageWidth, float pageHeight, out LayoutBox? watermarkImageBox)
	{
		watermarkImageBox = null;
		if (_watermark is null)
		{
			return null;
		}

		if (_watermark.Vector is { } vector)
		{
			// A vector graphic (a native vector source, or an SVG watermark):
			// emitted as a shared Form XObject like any flowing vector graphic.
			var (wx, wy, ww, wh) = PdfWatermarkContext.FitImage(vector.IntrinsicWidth, vector.IntrinsicHeight, pageWidth, pageHeight);
			// A vector without a scene cannot be emitted as a form, so it is rasterized at the
			// fitted size and goes into the image pipeline.
			if (vector.Scene is null)
			{
				// A serializer-wrapped opaque vector (an SVG watermark): it
				// reaches the PDF as a raster, drawn as the watermark image.
				watermarkImageBox = new LayoutBox(wx, wy, ww, wh, new Image(vector.RasterizePng(ww, wh)));
				return new PdfWatermarkContext(_watermark, pageWidth, pageHeight, null, wx, wy, ww, wh, null);
			}

			return new PdfWatermarkContext(_watermark, pageWidth, pageHeight, null, wx, wy, ww, wh);
		}

		var watermarkSource = _watermark.ImageData;
		if (watermarkSource is null)
		{
			// A watermark with neither a vector nor image data still gets a context with a
			// zero-sized image area.
			return new PdfWatermarkContext(_watermark, pageWidth, pageHeight, null, 0, 0, 0, 0);
		}

		// The watermark is fitted to each page size, so sections with different page sizes get
		// different placement boxes.
		var (width, height) = ImageParser.GetDimensions(watermarkSource);
		var (x, y, drawnWidth, drawnHeight) = PdfWatermarkContext.FitImage(width, height, pageWidth, pageHeight);

		// Wrap in an Image so it flows through the standard image pipeline.
		var box = new LayoutBox(x, y, drawnWidth, drawnHeight, new Image(watermarkSource));
		watermarkImageBox = box;
		return new PdfWatermarkContext(_watermark, pageWidth, pageHeight, null, x, y, drawnWidth, drawnHeight);
	}

	private static PdfPageBackgroundContext? CreateBackgroundContext(PageBackground? background, float pageWidth, float pageHeight)
	{
		return background is null ? null : new PdfPageBackgroundContext(background, pageWidth, pageHeight);
	}

	private static IReadOnlyCollection<byte> CollectBackgroundAlphas(IEnumerable<PdfPageBackgroundContext?> contexts)
	{
		var alphas = new List<byte>();
		alphas.AddRange(contexts
			.Select(c => c?.Alpha)
			.OfType<byte>()
			.Distinct());
		return alphas;
	}

	// Gives each shading-filled context a shade resource name, deduplicating
	// identical gradients into one shared shading object.
	private static List<PdfShadingData>? ResolveShadings(IList<PdfPageBackgroundContext?> contexts)
	{
		List<PdfShadingData>? shadings = null;
		var namesByDictionary = new Dictionary<string, string>(StringComparer.Ordinal);
		for (int i = 0; i < contexts.Count; i++)
		{
			var context = contexts[i];
			if (context?.Background?.Gradient is not { } gradient)
			{
				continue;
			}

			var dictionary = PdfShadingBuilder.BuildDictionary(gradient, context.PageWidth, context.PageHeight);
			if (!namesByDictionary.TryGetValue(dictionary, out var name))
			{
				shadings ??= [];
				// Names follow the count of distinct shadings, so two pages with the same gradient
				// dictionary share /Sh0 and a third, different one gets /Sh1. The list stays null
				// when no context has a gradient.
				name = $"/Sh{shadings.Count}";
				shadings.Add(new PdfShadingData(name, dictionary));
				namesByDictionary[dictionary] = name;
			}

			// Contexts are records and are replaced by copies, so callers must read the list again
			// after this call.
			contexts[i] = context with { ShadingResourceName = name };
		}

		return shadings;
	}

	private static LayoutBox[] CollectBackgroundImageBoxes(IReadOnlyList<PdfPageBackgroundContext?> contexts, out LayoutBox?[] boxes)
	{
		boxes = new LayoutBox?[contexts.Count];
		var uniqueBoxes = new Dictionary<string, LayoutBox>(StringComparer.Ordinal);
		var orderedUnique = new List<LayoutBox>();

		for (int i = 0; i < contexts.Count; i++)
		{
			string key;
			Image image;
			if (contexts[i]?.Background.ImageData is { } imageData)
			{
				// Backgrounds with identical image bytes share one box, and so one image resource,
				// through this content hash.
				key = Convert.ToHexString(SHA256.HashData(imageData));
				image = new Image(imageData);
			}
			else if (contexts[i]?.Background is { Vector: { Scene: null } vector } bg)
			{
				// A serializer-wrapped opaque vector (such as an SVG cover): raster
				// only there. A native scene flows as a Form XObject instead.
				var (w, h) = RasterBackgroundTargetSize(contexts[i]!, vector);
				// A rasterized vector's key includes the fit mode and the target size, since the
				// same SVG rasterized at different sizes yields different bitmaps. Sizes are
				// rounded to two decimals in the key.
				key = Convert.ToHexString(SHA256.HashData(vector.Data))
					  + $":{bg.ImageFit}:{w:0.##}x{h:0.##}";
				// Returning the cached box here skips rasterizing the same vector again for a
				// later section.
				if (uniqueBoxes.TryGetValue(key, out var existing))
				{
					boxes[i] = existing;
					continue;
				}

				image = new Image(vector.RasterizePng(w, h));
			}
			else
			{
				continue;
			}

			if (!uniqueBoxes.TryGetValue(key, out var box))
			{
				// The box has zero size; its only use is to carry the image into the image list,
				// because placement comes from the background context.
				box = new LayoutBox(0, 0, 0, 0, image);
				uniqueBoxes[key] = box;
				orderedUnique.Add(box);
			}

			boxes[i] = box;
		}

		return orderedUnique.ToArray();
	}

	// The size a serializer-wrapped opaque vector (an SVG cover) is rasterized at
	// for its page fit - stretch to the page, tile at intrinsic size, or fit inside.
	private static (float Width, float Height) RasterBackgroundTargetSize(PdfPageBackgroundContext context, VectorGraphic vector)
	{
		// STRETCH rasterizes at page size, TILE at intrinsic size, and any other fit at the size
		// FitImage computes for the page.
		if (context.Background.ImageFit == PageBackgroundFit.STRETCH)
		{
			return (context.PageWidth, context.PageHeight);
		}

		if (context.Background.ImageFit == PageBackgroundFit.TILE)
		{
			return (vector.IntrinsicWidth, vector.IntrinsicHeight);
		}

		var (_, _, width, height) = PdfPageBackgroundContext.FitImage(
			context.Background.ImageFit,
			vector.IntrinsicWidth,
			vector.IntrinsicHeight,
			context.PageWidth,
			context.PageHeight);
		return (width, height);
	}

	private static void ResolveBackgroundImageNames(IList<PdfPageBackgroundContext?> contexts, LayoutBox?[] boxes, IReadOnlyList<PdfImageData>? imageData)
	{
		if (imageData is null)
		{
			return;
		}

		for (int i = 0; i < contexts.Count; i++)
		{
			var context = contexts[i];
			if (context is null || boxes[i] is not { } box)
			{
				continue;
			}

			// First throws when no prepared entry holds this exact box. Every background box must
			// therefore have been part of the cells passed to PrepareImageData, so this call has
			// to follow that step.
			var resourceName = imageData.First(entry => ReferenceEquals(entry.Box, box)).ResourceName;
			contexts[i] = context with { ImageResourceName = resourceName };
		}
	}

	private static PdfWatermarkContext? ResolveWatermarkImageName(PdfWatermarkContext? context, LayoutBox? watermarkImageBox, IReadOnlyList<PdfImageData>? imageData)
	{
		if (context is null || watermarkImageBox is null || imageData is null)
		{
			return context;
		}

		// The lookup is by reference, so the watermark box has to be the same instance that was
		// added to the image cells.
		var resourceName = imageData.First(entry => ReferenceEquals(entry.Box, watermarkImageBox)).ResourceName;
		return context with { ImageResourceName = resourceName };
	}

	// The scenes that draw with a /GS graphics state: each vector flow
	// graphic's, the alpha-watermark vector's, and the vector background's.
	private static IReadOnlyCollection<byte> CollectSvgAlphas(
		IEnumerable<LayoutBox> vectorFormBoxes,
		IEnumerable<(VectorScene Scene, float AlphaMultiplier)> extraScenes)
	{
		var alphas = new HashSet<byte>();
		foreach (var box in vectorFormBoxes)
		{
			// The boxes passed in are assumed to wrap a VectorGraphic with a non-null scene; the
			// filter that builds vectorFormBoxes ensures this.
			VectorScenePdfEmitter.CollectAlphas(((VectorGraphic)box.SourceElement!).Scene!, 1, alphas);
		}

		foreach (var (scene, multiplier) in extraScenes)
		{
			VectorScenePdfEmitter.CollectAlphas(scene, multiplier, alphas);
		}

		return alphas;
	}

	// Every page-wide vector in the document other than flow graphics: the
	// alpha watermark and the vector background.
	private static IEnumerable<(VectorScene Scene, float AlphaMultiplier)> ContextVectorScenes(
		IEnumerable<PdfWatermarkContext?> watermarkContexts,
		IEnumerable<PdfPageBackgroundContext?> backgroundContexts)
	{
		foreach (var context in watermarkContexts)
		{
			// A watermark scene contributes its alphas scaled by the watermark opacity; a
			// background scene is collected at full opacity.
			if (context?.Watermark is { Vector: { Scene: { } scene }, Opacity: var opacity } watermark)
			{
				yield return (scene, opacity);
			}
		}

		foreach (var context in backgroundContexts)
		{
			if (context?.Background is { Vector: { Scene: { } scene } })
			{
				yield return (scene, 1);
			}
		}
	}

	public byte[] Render(LayoutBox document)
	{
		ArgumentNullException.ThrowIfNull(document);
		// A fresh resolver for each render, so the fonts loaded and embedded are only those this
		// document uses.
		_fontResolver = new RuntimeFontResolver(_customFonts);

		// Sectioned documents render section by section; a paginated root is a
		// single section. Anything else is drawn on one page of its own size.
		if (document.Sections is { } sectionLayouts)
		{
			List<SectionRenderState> states = [];
			states.AddRange(sectionLayouts.Select(s => new SectionRenderState(s.Root, s.Root.Pages)));
			return RenderSections(states);
		}

		if (document.Pages is { } only)
		{
			return RenderSections([new SectionRenderState(document, only)]);
		}

		// Images and vector graphics carry their data in the tree; no separate collection step.
		// Sort by Y then X for a consistent top-to-bottom, left-to-right rendering order.
		var allCells = PdfResourceCollector.CollectCells(document)
			.OrderBy(c => c.Y)
			.ThenBy(c => c.X)
			.ToArray();

		// Page sizes are clamped to at least one point, so an empty or zero-sized layout still
		// yields a valid page.
		var pageW = Math.Max(MINIMUM_PAGE_SIZE, document.Width);
		var pageH = Math.Max(MINIMUM_PAGE_SIZE, document.Height);
		var annotations = PdfResourceCollector.ComputeAnnotations(allCells, pageH, Thickness.Zero, 0f);

		var watermarkContext = CreateWatermarkContext(pageW, pageH, out var watermarkImageBox);
		PdfPageBackgroundContext?[] backgroundContexts = [CreateBackgroundContext(document.Background, pageW, pageH)];
		var shadings = ResolveShadings(backgroundContexts);
		var backgroundImageBoxes = CollectBackgroundImageBoxes(backgroundContexts, out var backgroundImageBoxesByIndex);

		// Vector graphics each become a shared Form XObject; bitmaps keep the image
		// list. Backgrounds and watermarks join whichever list matches their content.
		var imageCells = allCells
			.Where(c => c.SourceElement is Image or VectorGraphic { Scene: null })
			.ToArray();
		var vectorFormBoxes = allCells
			.Where(c => c.SourceElement is VectorGraphic { Scene: not null })
			.ToArray();

		// Raster watermark and background images join the image list.
		if (watermarkImageBox is not null)
		{
			imageCells =
			[
				.. imageCells,
				watermarkImageBox,
			];
		}

		// Background boxes are appended after the watermark, so the order of the image list is
		// flow cells, then the watermark, then backgrounds.
		imageCells = [.. imageCells, .. backgroundImageBoxes];

		// A vector watermark or background is a shared Form XObject like any flow
		// graphic: registered into the same VectorFormRegistry below.
		var backgroundContext = backgroundContexts[0];

		var svgAlphas = CollectSvgAlphas(
			vectorFormBoxes,
			ContextVectorScenes([watermarkContext], backgroundContexts));
		var extGStates = PdfResourceCollector.CollectExtGStateNames(
			allCells,
			null,
			null,
			watermarkContext?.AlphaByte,
			CollectBackgroundAlphas([backgroundContext]),
			svgAlphas);
		var imageData = imageCells.Length > 0 ? PdfResourceCollector.PrepareImageData(imageCells) : [];
		var imageNames = imageData.ToDictionary(x => x.Box, x => x.ResourceName);
		// Resource names can only be resolved after PrepareImageData has assigned them, so this
		// step must follow it.
		watermarkContext = ResolveWatermarkImageName(watermarkContext, watermarkImageBox, imageData);
		ResolveBackgroundImageNames(backgroundContexts, backgroundImageBoxesByIndex, imageData);
		backgroundContext = backgroundContexts[0];
		var shadingList = shadings ?? [];

		VectorFormRegistry? forms = null;
		Dictionary<LayoutBox, string>? formNames = null;
		// A registry is created only when something needs a Form XObject; otherwise forms stays
		// null and no forms are written.
		if (vectorFormBoxes.Length > 0 || ContextVectorScenes([watermarkContext], backgroundContexts).Any())
		{
			// Forms register into the same ExtGState and shading sets, so those sets must already
			// hold every alpha and gradient the scenes use.
			forms = new VectorFormRegistry(extGStates, shadingList);
			formNames = [];
			foreach (var box in vectorFormBoxes)
			{
				formNames[box] = forms.Register(((VectorGraphic)box.SourceElement!).Scene!);
			}

			if (watermarkContext?.Watermark is { Vector: { Scene: { } scene }, Opacity: var opacity })
			{
				watermarkContext = watermarkContext with { FormResourceName = forms.Register(scene, opacity) };
			}

			if (backgroundContext?.Background is { Vector: { Scene: { } sceneB } })
			{
				backgroundContext = backgroundContext with { FormResourceName = forms.Register(sceneB) };
			}
		}

		var finalizedShadings = shadingList.Count > 0 ? shadingList : null;

		var contentRenderer = new PdfPageContentRenderer(
			_fontResolver,
			extGStates,
			imageNames,
			watermarkContext,
			backgroundContext,
			formNames);

		// The unpaginated page has no bands, margins or offset; the cells are drawn in their own
		// coordinates.
		var pageContent = contentRenderer.CreatePageContent(allCells, pageH, Thickness.Zero, 0, null, null, 0, 0);

		return _fileBuilder.Build(
			[new PdfPage(pageW, pageH, pageContent)],
			imageData,
			[annotations],
			extGStates,
			_fontResolver.LoadedFonts,
			null,
			finalizedShadings,
			forms?.Forms);
	}

	private byte[] RenderSections(IReadOnlyList<SectionRenderState> sections)
	{
		// Paginate every section once, in section order, and prepare its band
		// cells and page decorations.
		foreach (var section in sections)
		{
			var pages = section.Pages;
			// The body height available per page is the page height without the vertical margins
			// and the header and footer bands; pagination breaks content against this value.
			var contentHeight = pages.PageHeight - pages.Margin.Top - pages.Margin.Bottom - pages.HeaderHeight - pages.FooterHeight;
			// Each section is paginated against its own page geometry and footnote boxes, giving
			// break offsets and the notes that belong to each page.
			var (blocks, breaks, notesPerPage) = TablePagination.Repaginate(section.Root.Children, contentHeight, pages.FootnoteBoxes);

			var bounds = new LayoutBox(section.Root.X, section.Root.Y, section.Root.Width, section.Root.Height);
			bounds.Children.AddRange(blocks);

			section.Breaks = breaks;
			section.NoteAreas = BuildNoteAreas(notesPerPage, section.Root.Width);
			section.PaginatedRoot = bounds;
			section.HeaderCells = CollectBandCells(pages.HeaderBox);
			section.FooterCells = CollectBandCells(pages.FooterBox);
			section.FirstHeaderCells = CollectBandCells(pages.FirstPageHeaderBox);
			section.FirstFooterCells = CollectBandCells(pages.FirstPageFooterBox);
			section.WatermarkContext = CreateWatermarkContext(pages.PageWidth, pages.PageHeight, out var watermarkImageBox);
			// A vector watermark is registered as a Form XObject once a form
			// registry exists later in this method.
			section.WatermarkImageBox = watermarkImageBox;
			section.BackgroundContext = CreateBackgroundContext(section.Root.Background, pages.PageWidth, pages.PageHeight);
		}

		// Table-of-contents lines show heading page numbers that only exist
		// after pagination, so the outline is collected first and the numbers
		// are substituted in before the page cells are gathered.
		var outlineTargets = CollectOutlineTargets(sections, out var headingPages);
		SubstituteTocPageNumbers(sections, headingPages);
		foreach (var section in sections)
		{
			section.Cells = PdfResourceCollector.CollectCells(section.PaginatedRoot)
				.OrderBy(c => c.Y)
				.ThenBy(c => c.X)
				.ToArray();
		}

		var pageContexts = sections.Select(s => s.BackgroundContext).ToArray();
		var shadings = ResolveShadings(pageContexts);
		var backgroundImageBoxes = CollectBackgroundImageBoxes(pageContexts, out var backgroundImageBoxesByIndex);

		// Resources are gathered across every section at once: image data is
		// collected into one document-wide list, along with the raster
		// watermarks and backgrounds.
		var imageCells = sections
			.SelectMany(s => s.Cells
				.Concat(s.HeaderCells ?? [])
				.Concat(s.FooterCells ?? [])
				.Concat(s.FirstHeaderCells ?? [])
				.Concat(s.FirstFooterCells ?? [])
				.Where(c => c.SourceElement is Image or VectorGraphic { Scene: null }))
			.Concat(sections.Where(s => s.WatermarkImageBox is not null).Select(s => s.WatermarkImageBox!))
			.Concat(backgroundImageBoxes)
			.ToArray();
		var vectorFormBoxes = sections
			.SelectMany(s => s.Cells
				.Concat(s.HeaderCells ?? [])
				.Concat(s.FooterCells ?? [])
				.Concat(s.FirstHeaderCells ?? [])
				.Concat(s.FirstFooterCells ?? [])
				.Where(c => c.SourceElement is VectorGraphic { Scene: not null }))
			.ToArray();

		// Here a missing image list is null rather than empty; every consumer below accepts null.
		var imageData = imageCells.Length > 0 ? PdfResourceCollector.PrepareImageData(imageCells) : null;
		var imageNames = imageData?.ToDictionary(x => x.Box, x => x.ResourceName);

		foreach (var section in sections)
		{
			section.WatermarkContext = ResolveWatermarkImageName(section.WatermarkContext, section.WatermarkImageBox, imageData);
		}

		ResolveBackgroundImageNames(pageContexts, backgroundImageBoxesByIndex, imageData);
		for (int i = 0; i < sections.Count; i++)
		{
			// The resolved contexts are copies, so they are written back to each section.
			sections[i].BackgroundContext = pageContexts[i];
		}

		Dictionary<IElement, string>? imageNamesByElement = null;
		if (imageData is not null)
		{
			// Reference equality keeps equal but distinct elements apart. TryAdd keeps the first
			// resource name when one element appears in several boxes.
			imageNamesByElement = new Dictionary<IElement, string>(ReferenceEqualityComparer.Instance);
			foreach (var entry in imageData)
			{
				if (entry.Box.SourceElement is { } element)
				{
					imageNamesByElement.TryAdd(element, entry.ResourceName);
				}
			}
		}

		// The state alphas used by any section - its cells, bands and notes,
		// every alpha watermark vector, and the vector background - form one
		// document-wide ExtGState set.
		var bodyCells = sections.SelectMany(s => s.Cells
				.Concat(s.FirstHeaderCells ?? [])
				.Concat(s.FirstFooterCells ?? [])
				.Concat(s.NoteAreas.SelectMany(area => area.Boxes)))
			.ToArray();
		var headerCells = sections.SelectMany(s => s.HeaderCells ?? []).ToArray();
		var footerCells = sections.SelectMany(s => s.FooterCells ?? []).ToArray();
		var extGStates = PdfResourceCollector.CollectExtGStateNames(
			bodyCells,
			headerCells,
			footerCells,
			sections.Select(s => s.WatermarkContext).FirstOrDefault(c => c is not null)?.AlphaByte,
			CollectBackgroundAlphas(sections.Select(s => s.BackgroundContext)),
			CollectSvgAlphas(vectorFormBoxes, ContextVectorScenes(
				sections.Select(s => s.WatermarkContext),
				pageContexts)));

		var finalizedShadings = shadings ?? [];

		VectorFormRegistry? forms = null;
		Dictionary<LayoutBox, string>? formNames = null;
		Dictionary<IElement, string>? formNamesByElement = null;
		if (vectorFormBoxes.Length > 0 || ContextVectorScenes(sections.Select(s => s.WatermarkContext), pageContexts).Any())
		{
			forms = new VectorFormRegistry(extGStates, finalizedShadings);
			formNames = [];
			formNamesByElement = new Dictionary<IElement, string>(ReferenceEqualityComparer.Instance);
			foreach (var box in vectorFormBoxes)
			{
				var name = forms.Register(((VectorGraphic)box.SourceElement!).Scene!);
				formNames[box] = name;
				formNamesByElement.TryAdd(box.SourceElement!, name);
			}

			// Each section's watermark and background context captures its
			// scene and its per-instance opacity, so one Form XObject serves
			// every use of the same scene at the same opacity.
			foreach (var section in sections)
			{
				var context = section.WatermarkContext;
				if (context is { Watermark: { Vector: { Scene: { } scene }, Opacity: var opacity } })
				{
					section.WatermarkContext = context with { FormResourceName = forms.Register(scene, opacity) };
				}
			}

			for (int i = 0; i < pageContexts.Length; i++)
			{
				var context = pageContexts[i];
				if (context is { Background: { Vector: { Scene: { } scene } } })
				{
					pageContexts[i] = context with { FormResourceName = forms.Register(scene) };
					// pageContexts holds one entry per section in the same order, so index i
					// refers to the same section in both.
					sections[i].BackgroundContext = pageContexts[i];
				}
			}
		}

		var shadingList = finalizedShadings.Count > 0 ? finalizedShadings : null;

		// A text measurer is created only when at least one band contains fields; otherwise band
		// reflow is skipped entirely.
		var bandMeasurer = sections.Any(s => s.AnyBandHasFields) ? new TextMeasurer(_customFonts) : null;
		var renderDate = FieldResolver.ResolveRenderDate(_metadata);
		// The total spans every section, so the page-count fields show the document total.
		var totalPages = sections.Sum(s => s.Breaks.Count);

		// Every section's pages, drawn with its own content renderer and its
		// own watermark and background.
		var pdfPages = new List<PdfPage>();
		var annotationsList = new List<List<HyperlinkAnnotation>>();
		var pageNumberOffset = 0;
		foreach (var section in sections)
		{
			var contentRenderer = new PdfPageContentRenderer(
				_fontResolver,
				extGStates,
				imageNames,
				section.WatermarkContext,
				section.BackgroundContext,
				formNames);
			RenderSectionPages(
				section,
				contentRenderer,
				bandMeasurer,
				imageNames,
				imageNamesByElement,
				formNames,
				formNamesByElement,
				renderDate,
				pageNumberOffset,
				totalPages,
				pdfPages,
				annotationsList);
			// The offset advances by this section's page count so the next section continues the
			// numbering.
			pageNumberOffset += section.Breaks.Count;
		}

		return _fileBuilder.Build(
			pdfPages,
			imageData,
			annotationsList,
			extGStates,
			_fontResolver.LoadedFonts,
			outlineTargets.Count > 0 ? PdfOutlineBuilder.Build(outlineTargets) : null,
			shadingList,
			forms?.Forms);
	}

	// Every PDF Form XObject of the document and its shading resources, meant
	// to be recorded before the loop below draws the cells that reference them.
	private sealed class VectorFormRegistry(
		IReadOnlyDictionary<byte, string> extGStateNames,
		List<PdfShadingData> shadings)
	{
		private readonly Dictionary<string, string> _shadingNamesByDictionary = new(StringComparer.Ordinal);
		private readonly Dictionary<(VectorScene, float), string> _nameByScene = [];

		public List<PdfFormXObjectData> Forms { get; } = [];

		// The Form XObject name for a scene: reused when the scene instance
		// recurs (a watermark scene shared across section contexts), otherwise a
		// new one is emitted - its shadings resolved through the same dictionary
		// deduplication as background gradients, and any non-default
		// per-instance alpha baked in as a scaled ExtGState alpha name.
		public string Register(VectorScene scene, float alphaMultiplier = 1f)
		{
			// The key pairs the scene instance with its alpha, so one scene drawn at two opacities
			// becomes two Form XObjects, while repeated uses at the same opacity share one.
			if (_nameByScene.TryGetValue((scene, alphaMultiplier), out var name))
			{
				return name;
			}

			// Form names are numbered in registration order, for example /Fm0, /Fm1.
			name = $"/Fm{Forms.Count}";
			Forms.Add(VectorScenePdfEmitter.Emit(scene, name, extGStateNames, shadings, _shadingNamesByDictionary, alphaMultiplier));
			_nameByScene[(scene, alphaMultiplier)] = name;
			return name;
		}
	}

	private sealed class SectionRenderState(LayoutBox root, PageInfo pages)
	{
		public LayoutBox Root { get; } = root;
		public PageInfo Pages { get; } = pages;
		public LayoutBox PaginatedRoot { get; set; } = null!;
		public LayoutBox[] Cells { get; set; } = [];
		public IReadOnlyList<float> Breaks { get; set; } = [];
		public (LayoutBox[] Boxes, float AreaHeight)[] NoteAreas { get; set; } = [];
		public LayoutBox[]? HeaderCells { get; set; }
		public LayoutBox[]? FooterCells { get; set; }
		public LayoutBox[]? FirstHeaderCells { get; set; }
		public LayoutBox[]? FirstFooterCells { get; set; }
		public PdfWatermarkContext? WatermarkContext { get; set; }
		public LayoutBox? WatermarkImageBox { get; set; }
		public PdfPageBackgroundContext? BackgroundContext { get; set; }
		public PageBand? HeaderBand => Pages.HeaderBox?.SourceElement as PageBand;
		public PageBand? FooterBand => Pages.FooterBox?.SourceElement as PageBand;
		public PageBand? FirstHeaderBand => Pages.FirstPageHeaderBox?.SourceElement as PageBand;
		public PageBand? FirstFooterBand => Pages.FirstPageFooterBox?.SourceElement as PageBand;
		public bool AnyBandHasFields =>
			FieldResolver.ContainsFields(HeaderBand) ||
			FieldResolver.ContainsFields(FooterBand) ||
			FieldResolver.ContainsFields(FirstHeaderBand) ||
			FieldResolver.ContainsFields(FirstFooterBand);
	}

	// Collects the outline entries in document order with their global page
	// index (over all sections) and position top, and maps every heading's
	// source element to its 1-based page so a table of contents can show it.
	private static IReadOnlyList<(int Level, string Title, int PageIndex, float YFromTop)> CollectOutlineTargets(
		IReadOnlyList<SectionRenderState> sections,
		out Dictionary<IElement, int> headingPages)
	{
		var targets = new List<(int Level, string Title, int PageIndex, float YFromTop)>();
		headingPages = new Dictionary<IElement, int>(ReferenceEqualityComparer.Instance);

		var offset = 0;
		foreach (var section in sections)
		{
			var pages = section.Pages;
			foreach (var box in section.PaginatedRoot.Children)
			{
				if (box.SourceElement is IOutlineAware { Heading: { } heading })
				{
					var localIndex = PageIndexOf(box.Y, section.Breaks);
					// The heading's distance from the page top is measured in page space: page
					// height, less top margin and header band, less how far the box sits below its
					// page's break. For example, with page height 842, top margin 72, header 30,
					// break 1000 and box Y 1100, this gives 842 - 72 - 30 - 100 = 640.
					var yFromTop = pages.PageHeight - pages.Margin.Top - pages.HeaderHeight
					               - (box.Y - section.Breaks[localIndex]);

					targets.Add((heading.Level, heading.Title, offset + localIndex, yFromTop));
					// Page numbers shown to readers are 1-based and global across sections, while
					// outline targets keep the 0-based index. TryAdd keeps the first page when the
					// same element appears more than once.
					headingPages.TryAdd(box.SourceElement!, offset + localIndex + 1);
				}
			}

			offset += section.Breaks.Count;
		}

		return targets;
	}

	// Replaces the placeholder page numbers of table-of-contents lines with the
	// heading pages discovered during pagination. Filling the numbers in must
	// never move a break - the height check below defends that assumption.
	private void SubstituteTocPageNumbers(
		IReadOnlyList<SectionRenderState> sections,
		Dictionary<IElement, int> headingPages)
	{
		TextMeasurer? measurer = null;

		foreach (var section in sections)
		{
			foreach (var box in section.PaginatedRoot.Children)
			{
				if (box.SourceElement is not TableOfContents toc)
				{
					continue;
				}

				measurer ??= new TextMeasurer(_customFonts);
				var pageNumbers = headingPages
					.Where(entry => entry.Key is IOutlineAware { Heading: { } heading } && heading.Level <= toc.MaxLevel)
					.Select(entry => entry.Value)
					.ToArray();

				var heightBefore = box.Height;
				TocLayout.SubstitutePageNumbers(box, pageNumbers, measurer);
				// Filling in page numbers runs after the breaks were computed, so any change in
				// the table's height would shift content across breaks those numbers describe;
				// failing here keeps a document with wrong page numbers from being written.
				if (box.Height != heightBefore)
				{
					throw new InvalidOperationException(
						"Filling in table-of-contents page numbers changed its height, "
						+ "which would invalidate the page breaks those numbers came from.");
				}
			}
		}
	}

	internal static int PageIndexOf(float y, IReadOnlyList<float> breaks)
	{
		// The breaks are ascending page-start offsets; the scan runs from the last page down and
		// stops before index 0, so any Y below the second break, including a negative Y, lands on
		// page 0. For breaks [0, 700, 1400], Y 700 gives 1 and Y 699.9 gives 0.
		for (int i = breaks.Count - 1; i > 0; i--)
		{
			if (y >= breaks[i])
			{
				return i;
			}
		}

		return 0;
	}

	private static void RenderSectionPages(
		SectionRenderState section,
		PdfPageContentRenderer contentRenderer,
		TextMeasurer? bandMeasurer,
		Dictionary<LayoutBox, string>? imageNames,
		Dictionary<IElement, string>? imageNamesByElement,
		Dictionary<LayoutBox, string>? formNames,
		Dictionary<IElement, string>? formNamesByElement,
		DateTimeOffset renderDate,
		int pageNumberOffset,
		int totalPages,
		List<PdfPage> pdfPages,
		List<List<HyperlinkAnnotation>> pageAnnotationsList)
	{
		var pages = section.Pages;
		var breaks = section.Breaks;
		var headerBand = section.HeaderBand;
		var footerBand = section.FooterBand;
		var firstHeaderBand = section.FirstHeaderBand;
		var firstFooterBand = section.FirstFooterBand;
		for (var pageIndex = 0; pageIndex < breaks.Count; pageIndex++)
		{
			var pageStart = breaks[pageIndex];
			// The last page has no following break, so it takes every remaining cell up to
			// float.MaxValue.
			var pageEnd = pageIndex + 1 < breaks.Count ? breaks[pageIndex + 1] : float.MaxValue;
			// A cell belongs to the page where its top edge falls; a cell straddling a break is
			// drawn only on that page.
			var pageCells = section.Cells.Where(c => c.Y >= pageStart && c.Y < pageEnd).ToArray();
			var isFirstPage = pageIndex == 0;
			// On a section's first page a first-page band replaces the regular one only when it
			// exists; otherwise the regular band is used, and when both are absent the band is
			// null.
			var pageHeaderBand = isFirstPage && firstHeaderBand is not null ? firstHeaderBand : headerBand;
			var pageFooterBand = isFirstPage && firstFooterBand is not null ? firstFooterBand : footerBand;
			var bandCells = isFirstPage && section.FirstHeaderCells is not null
				? section.FirstHeaderCells
				: section.HeaderCells;
			var bandFooterCells = isFirstPage && section.FirstFooterCells is not null
				? section.FirstFooterCells
				: section.FooterCells;

			// Field-bearing bands are laid out again with this page's field
			// context; the rest reuse the cells collected for the section.
			if (bandMeasurer is not null)
			{
				// The page number is global: the pages of earlier sections plus this page's
				// 1-based index. With a 3-page first section, page index 1 of the second section
				// shows 5.
				var fieldContext = new FieldContext(pageNumberOffset + pageIndex + 1, totalPages, renderDate);
				if (FieldResolver.ContainsFields(pageHeaderBand))
				{
					// A field band is laid out again on every page, so its cells are new boxes
					// whose resource names must be copied from the element lookups before drawing.
					// The width comes from the regular header box, or from the first-page box when
					// the section has only that one.
					bandCells = ReflowBand(pageHeaderBand!, pages.HeaderBox?.Width ?? pages.FirstPageHeaderBox!.Width, bandMeasurer, fieldContext, pages.RowHeight, pages.HyphenationLanguage);
					// Reflowed boxes are new LayoutBox instances that are absent from the
					// box-keyed name tables built earlier, so they are added here by their source
					// element.
					RegisterReflowedImages(bandCells, imageNames, imageNamesByElement, formNames, formNamesByElement);
				}

				if (FieldResolver.ContainsFields(pageFooterBand))
				{
					bandFooterCells = ReflowBand(pageFooterBand!, pages.FooterBox?.Width ?? pages.FirstPageFooterBox!.Width, bandMeasurer, fieldContext, pages.RowHeight, pages.HyphenationLanguage);
					RegisterReflowedImages(bandFooterCells, imageNames, imageNamesByElement, formNames, formNamesByElement);
				}
			}

			// Pages beyond the footnote areas computed by pagination get an empty footnote area
			// with zero height.
			var (footnoteBoxes, footnoteAreaHeight) = pageIndex < section.NoteAreas.Length
				? section.NoteAreas[pageIndex]
				: (Array.Empty<LayoutBox>(), 0f);

			var pageContent = contentRenderer.CreatePageContent(
				pageCells,
				pages.PageHeight,
				pages.Margin,
				pageStart,
				bandCells,
				bandFooterCells,
				pages.HeaderHeight,
				pages.FooterHeight,
				footnoteBoxes,
				footnoteAreaHeight);

			pageAnnotationsList.Add(PdfResourceCollector.ComputeAnnotations(pageCells, pages.PageHeight,
				pages.Margin, pageStart, pages.HeaderHeight));
			pdfPages.Add(new PdfPage(pages.PageWidth, pages.PageHeight, pageContent));
		}
	}

	private static void RegisterReflowedImages(IReadOnlyList<LayoutBox> bandCells, Dictionary<LayoutBox, string>? imageNames, Dictionary<IElement, string>? imageNamesByElement, Dictionary<LayoutBox, string>? formNames, Dictionary<IElement, string>? formNamesByElement)
	{
		foreach (var box in bandCells)
		{
			// The lookup goes by source element, so a reflowed image reuses the resource
			// registered for the same element earlier. An element that was never registered leaves
			// the box without a name.
			if (imageNames is not null && imageNamesByElement is not null && box.SourceElement is Image or VectorGraphic && imageNamesByElement.TryGetValue(box.SourceElement!, out var name))
			{
				imageNames[box] = name;
			}

			// A shared vector scene may be referenced from any number of
			// bands - each resolves to the one Form XObject for the scene.
			if (formNames is not null && formNamesByElement is not null && box.SourceElement is VectorGraphic && formNamesByElement.TryGetValue(box.SourceElement!, out var formName))
			{
				formNames[box] = formName;
			}
		}
	}
	/// <summary>
	/// Produces one footnote area for each page, with its cells sorted top to bottom and left to
	/// right and its height; a page whose notes give no area gets an empty array and zero height.
	/// </summary>
	private static (LayoutBox[] Boxes, float AreaHeight)[] BuildNoteAreas(IReadOnlyList<IReadOnlyList<LayoutBox>> notesPerPage, float contentWidth)
	{
		return notesPerPage
			.Select(notes =>
			{
				var area = FootnoteAreaLayout.BuildArea(notes.ToArray(), contentWidth);
				if (area is null)
				{
					return (Array.Empty<LayoutBox>(), 0f);
				}

				return (PdfResourceCollector.CollectCells(area).OrderBy(c => c.Y).ThenBy(c => c.X).ToArray(),
					area.Height);
			})
			.ToArray();
	}

	/// <summary>
	/// A missing band yields null rather than an empty array, which lets page rendering tell an
	/// absent first-page band from an empty one.
	/// </summary>
	private static LayoutBox[]? CollectBandCells(LayoutBox? bandBox)
	{
		if (bandBox is null)
		{
			return null;
		}

		return PdfResourceCollector.CollectCells(bandBox).OrderBy(c => c.Y).ThenBy(c => c.X).ToArray();
	}

	private static LayoutBox[] ReflowBand(PageBand band, float bandWidth, TextMeasurer measurer, FieldContext fieldContext, float rowHeight, string? hyphenationLanguage)
	{
		var engine = new DocumentLayoutEngine(DocumentLayoutEngine.DEFAULT_DOCUMENT_WIDTH, rowHeight, hyphenationLanguage);
		return PdfResourceCollector.CollectCells(engine.LayoutBand(band, bandWidth, measurer, fieldContext))
			.OrderBy(c => c.Y)
			.ThenBy(c => c.X)
			.ToArray();
	}
}
